// The graph panel: Hover left the scoreboard open, which shows the HUD's panel. The host runs the game's clock and the
// panel's frames; the player reads the list, the legend and the graph, clicks a row, picks a target, moves the sliders,
// toggles the graph and the total, drags the panel, and closes the scoreboard. The config file keeps what was saved.
using System;
using System.IO;
using System.Linq;
using ItemStatistics;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Console = System.Console;
using Object = UnityEngine.Object;

static partial class Program
{
    /// <summary>
    /// Expects managers[0] to be the panel of the HUD made in StartRun, with docs[0] holding the
    /// list and sliders and docs[1] holding the graph.
    /// </summary>
    static void Panel()
    {
        var managers = InstanceTracker.GetInstancesList<GuiManager>();
        var panel = managers[0];
        var app = Object.FindObjectOfType<RoR2Application>();
        var docs = panel.GetComponentsInChildren<UIDocument>();
        VisualElement ui = docs[0].rootVisualElement, graph = docs[1].rootVisualElement;
        var dropdown = ui.Q<DropdownField>("target_dropdown");
        // The raw config path: Config greps it, and the reload section edits it on disk.
        string cfg = ItemStatistics.Config.configFile.ConfigFilePath;

        // The game's fixed steps for the given seconds, then two frames of the panel.
        void Advance(float seconds)
        {
            // The step count is seconds / fixedDeltaTime rounded. With a fixedDeltaTime of 0.02,
            // Advance(30) runs 1500 steps, while Advance(0) runs none and only gives the panel its
            // frames.
            for (int i = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); i > 0; i--)
            {
                Message(Run.instance, "FixedUpdate");
                Message(app, "FixedUpdate");
            }
            // In each frame every MonoBehaviour on the panel gets Update before any of them gets
            // LateUpdate, matching the engine's order within a frame.
            for (int i = 0; i < 2; i++)
            {
                Array.ForEach(panel.GetComponents<MonoBehaviour>(), a => Message(a, "Update"));
                Array.ForEach(panel.GetComponents<MonoBehaviour>(), a => Message(a, "LateUpdate"));
            }
        }
        // Two lowercase hex digits per channel, with alpha dropped. For example (64, 64, 64)
        // becomes "404040", which Show names as the total line.
        string Hex(Color32 c) => $"{c.r:x2}{c.g:x2}{c.b:x2}";
        // A list row: [x] when highlighted, then its portion and name.
        string Row(VisualElement row) => $"row {(row.Q<VisualElement>("selected_background").style.display.value == DisplayStyle.Flex ? "[x]" : "[ ]")} {row.Q<Label>("list_entry_label").text}";
        // What the player reads: the sliders' labels, the list's rows, the legend and what each line coloured.
        void Show(string when)
        {
            Console.WriteLine($"-- {when}: {ui.Q<Label>("period_label").text}, {ui.Q<Label>("timestamp_label").text}");
            foreach (var row in ui.Q<ListView>("list_view").Children())
            {
                Console.WriteLine(Row(row));
            }
            // Once the legend block is hidden, Show prints only the sliders and rows and skips the
            // legend and pixel counts.
            var legendBlock = graph.Q<VisualElement>("legend_block");
            if (legendBlock.style.display.value == DisplayStyle.None)
            {
                Console.WriteLine("graph hidden");
                return;
            }
            // Maps each dash colour to its label; ToDictionary throws if two legend entries share
            // a colour.
            var legend = legendBlock.Children().ToDictionary(a => Hex(a.Q<VisualElement>("dash").style.backgroundColor.value), a => a.Q<Label>("label").text);
            Console.WriteLine($"legend: {string.Join(", ", legend.Select(a => $"{a.Value} {a.Key}").DefaultIfEmpty("none"))}");
            var texture = (Texture2D)graph.Q<Image>("graph_image").image;
            // Counts every pixel with nonzero alpha, grouped by colour and sorted by hex. A group
            // is named by its legend label, or "total" for 404040, or else by its raw hex.
            var lines = texture.GetPixels32().Where(a => a.a > 0).GroupBy(Hex).OrderBy(a => a.Key)
                .Select(a => $"{(legend.TryGetValue(a.Key, out var label) ? label : a.Key == "404040" ? "total" : a.Key)} {a.Count()}px");
            Console.WriteLine($"graph {texture.width}x{texture.height}: {string.Join(", ", lines.DefaultIfEmpty("nothing drawn"))}");
        }
        // Prints only the lines of the config file that begin with a given key followed by " = ",
        // joined by "; ", so a key absent from the file adds nothing.
        void Config(params string[] keys) => Console.WriteLine(string.Join("; ", File.ReadAllLines(cfg).Where(a => keys.Any(k => a.StartsWith(k + " = ")))));

        Section("Panel");
        Console.WriteLine($"panels: {managers.Count} for 1 HUD, shown with the scoreboard open: {panel.gameObject.activeInHierarchy}");
        Advance(30);
        Show("30 s into the run");

        Section("Panel row click");
        // Picks the row whose label holds the dagger's name token; First throws if no row has it.
        var daggerRow = ui.Q<ListView>("list_view").Children().First(a => a.Q<Label>("list_entry_label").text.Contains("ITEM_DAGGER_NAME"));
        daggerRow.Q<Button>("button").Click();
        // This is read before any frame runs, and the Show after Advance(0) gives the state once
        // the panel has updated.
        Console.WriteLine($"right after the click: {Row(daggerRow)}");
        Advance(0);
        Show("dagger row clicked");

        Section("Panel sliders");
        // This advances 90 more seconds, so the run is about 120 seconds in before the sliders
        // move.
        Advance(90);
        // Takes the first ItemIcon under the HUD as the dagger's.
        string Dagger() => Tooltip(hud.GetComponentInChildren<ItemIcon>().gameObject).Trim();
        ui.Q<Slider>("period_slider").value = 5;
        Advance(0);
        Show("period slider at 5");
        Console.WriteLine($"dagger tooltip: {Dagger()}");
        ui.Q<Slider>("timestamp_slider").value = 0.25f;
        Advance(0);
        Show("timestamp slider at 0.25");
        Console.WriteLine($"dagger tooltip: {Dagger()}");
        // Period goes back to 0 and timestamp to 1, the values used for every later Show.
        ui.Q<Slider>("period_slider").value = 0;
        ui.Q<Slider>("timestamp_slider").value = 1;
        Advance(0);
        Show("sliders back");

        Section("Panel toggles");
        ui.Q<Button>("graph_button").Click();
        Advance(0);
        Show("graph button clicked");
        Config("Visible");
        // The second click puts the graph back, so only the total toggle stays changed for the
        // next Show and Config.
        ui.Q<Button>("graph_button").Click();
        ui.Q<Button>("total_button").Click();
        Advance(0);
        Show("graph button and total button clicked");
        Config("Visible", "Include total");

        Section("Panel drag");
        var handle = ui.Q<VisualElement>("list_container");
        // This is a drag on the list container from (100, 300) to (250, 400), a move of 150 across
        // and 100 down.
        handle.SendEvent(new PointerDownEvent { position = new Vector2(100, 300) });
        handle.SendEvent(new PointerMoveEvent { position = new Vector2(250, 400) });
        handle.SendEvent(new PointerUpEvent { position = new Vector2(250, 400) });
        Advance(0);
        Console.WriteLine($"panel at {ui.Q<VisualElement>("main_container").transform.position}, graph at {graph.Q<VisualElement>("graph_container").transform.position}");
        Config("Position x", "Position y");

        Section("Panel config reload");
        // Replace only changes the file if the saved line reads exactly "Position x = 150";
        // otherwise the reload sees the same value.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Position x = 150", "Position x = 400"));
        RoR2.Console.SubmitCmd("itemstatistics_reloadconfig");
        Advance(0);
        Console.WriteLine($"panel at {ui.Q<VisualElement>("main_container").transform.position}, graph at {graph.Q<VisualElement>("graph_container").transform.position}");

        Section("Panel target");
        var guest = Object.Instantiate(Load("RoR2/Base/Core/PlayerMaster.prefab")).GetComponent<CharacterMaster>();
        guest.playerCharacterMasterController.displayName = "Guest";
        // The scoreboard is closed and reopened after Guest exists, before the dropdown's choices
        // are read.
        hud.scoreboardPanel.SetActive(false);
        hud.scoreboardPanel.SetActive(true);
        Console.WriteLine($"targets: {string.Join(", ", dropdown.choices)}; shown: {dropdown.value}");
        // The targets are picked in the order 1, 2, 0, so the panel ends back on the first target.
        foreach (int i in new[] { 1, 2, 0 })
        {
            dropdown.index = i;
            Advance(0);
            Show($"{dropdown.value} chosen");
        }

        Section("Panel closed");
        hud.scoreboardPanel.SetActive(false);
        Console.WriteLine($"shown after the scoreboard closed: {panel.gameObject.activeInHierarchy}");
        Config("Visible", "Include total", "Position x", "Position y", "Selected entries ids");
        // Binding the same section and key returns the saved string, which is base64 decoded. Each
        // 4 bytes are read as an Int32 in the machine's byte order, so 8 bytes give two ids.
        var ids = Convert.FromBase64String(ItemStatistics.Config.configFile.Bind("Graph", "Selected entries ids", "", "").Value);
        Console.WriteLine($"saved ids: {string.Join(", ", Enumerable.Range(0, ids.Length / 4).Select(a => BitConverter.ToInt32(ids, a * 4)))}; the dagger's: {(int)(ItemStatistics.Index)RoR2Content.Items.Dagger}");
        Object.Destroy(guest.gameObject);
        // A second HUD is made so the count and the shown flags cover two panels.
        Object.Instantiate(Load("RoR2/Base/UI/HUDSimple.prefab"));
        Console.WriteLine($"panels: {managers.Count} for 2 HUDs, shown: {string.Join(", ", managers.Select(a => a.gameObject.activeInHierarchy))}");
        Console.WriteLine($"player tooltips on the scoreboard row prefab: {Load("RoR2/Base/UI/ScoreboardStrip.prefab").GetComponentsInChildren<ItemStatistics.Components.PlayerTooltip>().Length}");
        // Game over is set up before the scoreboard opens and closes, and the last line prints
        // whether each panel shows after that.
        var gameOver = new GameObject("GameOverController").AddComponent<GameOverController>();
        gameOver.shouldDisplayGameEndReportPanels = true;
        gameOver.UpdateReportScreens();
        hud.scoreboardPanel.SetActive(true);
        hud.scoreboardPanel.SetActive(false);
        Console.WriteLine($"game over, scoreboard opened and closed again, shown: {string.Join(", ", managers.Select(a => a.gameObject.activeInHierarchy))}");
    }
}
