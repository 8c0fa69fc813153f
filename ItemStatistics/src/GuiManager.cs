/*
 * Builds and drives the in-game damage panel. Setup loads the Burst library and the panel asset,
 * then hooks config changes and the fixed-update clock. Each HUD gets its own panel instance, and
 * its GuiManager shows it only while the scoreboard is open or the game-over report is up. When a
 * panel is enabled it creates a history controller and seeds it from config and from statics
 * shared by all panels of a run; on disable it writes the chosen target and selected ids back.
 * Update throttles redraws and feeds either one player's totals or the global totals into the
 * controller's graph.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Unity.Burst;
using UnityEngine.Assertions;


namespace ItemStatistics
{
    [Hook]
    sealed class GuiManager : MonoBehaviour
    {
        /// <summary>
        /// Looks for the bursted library beside this assembly and registers it with the Burst
        /// runtime; a missing file or a failed load is only logged, so startup continues without
        /// it.
        /// </summary>
        static void load_burst()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(GuiManager).Assembly.Location), $"{nameof(ItemStatistics)}.Gui.Bursted.dll");
            if (!File.Exists(path))
            {
                log.error($"Missing {Path.GetFileName(path)}");
            }
            else if (!BurstRuntime.LoadAdditionalLibrary(path))
            {
                log.error($"Failed to load bursted assembly");
            }
            else
            {
                log.info($"Loaded bursted assembly");
            }
        }

        /// <summary>
        /// Values written to these entries also reach the BepInEx file and fire SettingChanged,
        /// which on_bep_config_changed listens to for four of them.
        /// </summary>
        static class config
        {
            /// <summary>
            /// Built from the two float entries; the setter writes x and then y, each as a separate
            /// config write.
            /// </summary>
            internal static Vector2 gui_position {
                get => new Vector2(gui_position_x, gui_position_y);
                set {
                    gui_position_x.value = value.x;
                    gui_position_y.value = value.y;
                }
            }

            /// <summary>
            /// Accepted range is 0.1 to 3 seconds; TimeState reads it at run start and again
            /// whenever one of the watched entries changes.
            /// </summary>
            internal static readonly ConfigVar<float> delta_time = new ConfigVar<float>("Data", "Data interval", 1f, new BepInEx.Configuration.ConfigDescription(
                "Time between data points, small values increase memory hyperbolically.", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 3f)));
            internal static readonly ConfigVar<float> width_mult = new ConfigVar<float>("Graph", "Width mult", 1.0f, "Multiplies graph texture width");
            internal static readonly ConfigVar<float> height_mult = new ConfigVar<float>("Graph", "Height mult", 1.0f, "Multiplies graph texture height");
            internal static readonly ConfigVar<float> line_radius = new ConfigVar<float>("Graph", "Line width", 0.6f, "Width of the lines drawn on the graph");
            internal static readonly ConfigVar<bool> graph_enabled = new ConfigVar<bool>("Graph", "Visible", true, "Graph visibility, can be toggled ingame via '-' button");
            internal static readonly ConfigVar<bool> graph_totals_enabled = new ConfigVar<bool>("Graph", "Include total", true, "If should draw the player's total damage in graph");
            /// <summary>
            /// Stored as base64 of the raw int bytes; the default is the serialized form of
            /// get_default_selected_ids.
            /// </summary>
            internal static readonly ConfigVar<string> selected_ids = new ConfigVar<string>(
                "Graph", "Selected entries ids",
                serializable_selected_ids.serialize(get_default_selected_ids()),
                "Controls which entries are displayed on graph. Meant to be modified via the in-game gui.");
            internal static readonly ConfigVar<float> gui_position_x = new ConfigVar<float>("Gui", "Position x", 0, "X position of gui window, can be changed ingame by click-dragging the gui window.");
            internal static readonly ConfigVar<float> gui_position_y = new ConfigVar<float>("Gui", "Position y", 270, "Y position of gui window, can be changed ingame by click-dragging the gui window.");
            internal static int[] get_default_selected_ids() => new int[] {
                3,
                65539,
                131075,
                196611,
                33,
                65569,
                131105,
                196641 };
        }

        /// <summary>
        /// False until the first controller of a run publishes its slider range to TimeState;
        /// on_run_start clears it again.
        /// </summary>
        static bool initialized_slider_range = false;
        /// <summary>
        /// Raised while this code itself writes config values, so on_bep_config_changed skips the
        /// echo instead of pushing the same values back into every controller.
        /// </summary>
        static bool ignore_on_bep_config_changed = false;
        /// <summary>
        /// -1 means no target chosen yet this run; otherwise it carries the last target from one
        /// panel to the next.
        /// </summary>
        static int target_dropdown_index = -1;

        /// <summary>
        /// Every Instantiate copies the GuiManager that Setup adds to this prefab.
        /// </summary>
        static GameObject panel_prefab;

        PanelComponent panel_component;
        /// <summary>
        /// Null until OnEnable creates it and again after OnDisable disposes it; most instance
        /// methods need it non-null and active.
        /// </summary>
        HistoryController<Storage.TrackerEntry> history_contr;

        /// <summary>
        /// Reused for every values-list refresh, so filling it allocates no new list.
        /// </summary>
        readonly List<Storage.TrackerEntry> entries_buffer = new List<Storage.TrackerEntry>();

        /// <summary>
        /// Run time of the last graph redraw; reset_update_time sets it far in the past to force a
        /// redraw on the next Update.
        /// </summary>
        float last_update_time;
        /// <summary>
        /// Set on game over, so closing the scoreboard no longer hides the panel.
        /// </summary>
        bool force_enable;

        /// <summary>
        /// With more than one player the dropdown starts with Global, so its index is one past the
        /// player's. The uint cast turns negative indices into huge ones, so Global and any index
        /// outside all_tinvs yield null, which callers treat as the global view.
        /// </summary>
        Components.TrackedInventory target_tinv {
            get {
                int index = history_contr.target_dropdown_index - global_entries;
                return (uint)index < (uint)all_tinvs.Count ? all_tinvs[index] : null;
            }
        }

        static List<Components.TrackedInventory> all_tinvs => InstanceTracker.GetInstancesList<Components.TrackedInventory>();

        /// <summary>
        /// The dropdown's entries before the first player: Global heads it when there is more than one.
        /// </summary>
        static int global_entries => all_tinvs.Count > 1 ? 1 : 0;

        /// <summary>
        /// Must run once before the game loads: it hooks the four watched config entries, the
        /// fixed-update clock and the load callback, then loads the panel prefab from the
        /// Assets/isassets bundle next to the assembly.
        /// </summary>
        internal static void Setup()
        {
            load_burst();

            config.gui_position_x.configEntry.SettingChanged += on_bep_config_changed;
            config.gui_position_y.configEntry.SettingChanged += on_bep_config_changed;
            config.graph_enabled.configEntry.SettingChanged += on_bep_config_changed;
            config.delta_time.configEntry.SettingChanged += on_bep_config_changed;

            RoR2.RoR2Application.onFixedUpdate += fixed_update;
            RoR2.RoR2Application.onLoad += on_game_loaded;

            panel_prefab = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(GuiManager).Assembly.Location), "Assets", "isassets")).LoadAsset<GameObject>("panel");
            panel_prefab.AddComponent<GuiManager>(); // Needs PanelComponent to add HistoryController
        }

        /// <summary>
        /// Spawns a throwaway panel at game load; Preloader moves its UI documents off-screen and
        /// destroys it after a few frames.
        /// </summary>
        static void on_game_loaded()
        {
            var go = Instantiate(panel_prefab);
            go.SetActive(true); // panel_prefab is inactive
            go.AddComponent<Preloader>();
        }

        /// <summary>
        /// Before the run starts, clears the per-run statics so the first panel of the new run
        /// republishes its slider range and picks the local player again; the time state restarts
        /// with the configured data interval.
        /// </summary>
        [Hook(typeof(Run), nameof(Run.Start))]
        static void on_run_start(Action<Run> orig, Run self)
        {
            Storage.TimeState.ResetStaticTime(config.delta_time);
            target_dropdown_index = -1;
            initialized_slider_range = false;

            orig(self);
        }

        /// <summary>
        /// Each HUD gets its own panel under a fresh parent object. The prefab is inactive, so the
        /// copy starts inactive, and its Awake and OnEnable only run once the scoreboard is first
        /// opened.
        /// </summary>
        [Hook(typeof(RoR2.UI.HUD), nameof(RoR2.UI.HUD.Awake))]
        static void on_hud_awake(Action<RoR2.UI.HUD> orig, RoR2.UI.HUD self)
        {
            orig(self);

            var go = new GameObject();
            var panel = Instantiate(panel_prefab, go.transform);
            var manager = panel.GetComponent<GuiManager>();

            // OnScoreboard ties the panel's active state to the scoreboard; Remover drops the
            // manager from InstanceTracker when the parent object is destroyed.
            self.scoreboardPanel.AddComponent<OnScoreboard>().gui_manager = manager;

            go.AddComponent<Remover>().gui_manager = manager;

            // Registered so the static config and game-over handlers can reach every live manager.
            InstanceTracker.Add(manager);
        }

        /// <summary>
        /// When the game-over report panels are shown, every live panel is pinned visible, and
        /// force_enable stops OnScoreboard from hiding it again.
        /// </summary>
        [Hook(typeof(GameOverController), nameof(GameOverController.UpdateReportScreens))]
        static void on_game_over_update_report(Action<GameOverController> orig, GameOverController self)
        {
            orig(self);
            if (!self.shouldDisplayGameEndReportPanels)
            {
                return;
            }
            foreach (var manager in InstanceTracker.GetInstancesList<GuiManager>())
            {
                // The Unity null check skips managers whose objects were destroyed but are still
                // listed.
                if (manager)
                {
                    manager.force_enable = true;
                    manager.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Builds this panel's controller and restores its state. The dropdown list is sent before
        /// the index is applied. The first on_slider_changed call pushes the range to TimeState and
        /// fills labels and values before the change events are subscribed.
        /// </summary>
        void init_history_controller()
        {
            history_contr = panel_component.CreateController<Storage.TrackerEntry>();

            // The first controller of a run publishes its default slider range to TimeState; later
            // controllers, such as panels on later stages, adopt the stored range instead.
            if (!initialized_slider_range)
            { // only set global on first creation
                Storage.TimeState.slider_range = history_contr.slider_range;
                initialized_slider_range = true;
            }
            else
            {
                history_contr.slider_range = Storage.TimeState.slider_range;
            }

            // Apply gui settings from last session
            history_contr.graph_enabled = config.graph_enabled;
            history_contr.graph_dimension_mult = new Vector2(config.width_mult, config.height_mult);
            history_contr.position = config.gui_position;
            history_contr.total_toggle = config.graph_totals_enabled;

            send_target_dropdown_list();

            // On the first panel of the run, targets the local user's master, one entry further
            // down when Global heads the list. FindIndex returns -1 when no tracked inventory
            // belongs to it, and Math.Max turns that into 0.
            if (target_dropdown_index == -1)
            {
                GameObject local_master = RoR2.LocalUserManager.GetFirstLocalUser().cachedMasterObject;
                target_dropdown_index = Math.Max(InstanceTracker.GetInstancesList<Components.TrackedInventory>().FindIndex(a => a.gameObject == local_master) + global_entries, 0);
            }
            history_contr.target_dropdown_index = target_dropdown_index;

            history_contr.selected_ids = serializable_selected_ids.deserialize(config.selected_ids.value);

            on_slider_changed(history_contr.slider_range);

            // watch events
            history_contr.on_slider_changed += on_slider_changed;
            history_contr.on_dropdown_changed += on_target_dropdown_changed;
            history_contr.on_config_changed += on_gui_settings_changed;
        }

        /// <summary>
        /// Applies the new time range, refreshes labels and values, and resets the timer so the
        /// next Update redraws the graph at once.
        /// </summary>
        void on_slider_changed(SliderRange range)
        {
            Storage.TimeState.UpdateRange(range);
            update_gui();
            reset_update_time();
        }

        /// <summary>
        /// Only the values list is refreshed here; the graph follows on the next Update because the
        /// timer is reset.
        /// </summary>
        void on_target_dropdown_changed(int arg1, string arg2)
        {
            send_values_list();
            reset_update_time();
        }

        /// <summary>
        /// Writes panel changes (dragged position, graph and total toggles) back to config. The
        /// flag stays raised throughout, so the resulting SettingChanged events are not replayed
        /// into all controllers.
        /// </summary>
        void on_gui_settings_changed(Vector2 position, bool graph_enabled)
        {
            ignore_on_bep_config_changed = true;
            config.gui_position = position;
            config.graph_enabled.value = graph_enabled;
            config.graph_totals_enabled.value = history_contr.total_toggle;
            reset_update_time();
            ignore_on_bep_config_changed = false;
        }

        // Called on text file modified
        static void on_bep_config_changed(object sender, EventArgs e)
        {
            // Reapplies position, graph visibility and the totals toggle from config to every
            // panel with an active controller and forces a redraw; the data interval is then
            // applied to TimeState for all panels.
            if (ignore_on_bep_config_changed)
            {
                return;
            }
            foreach (var manager in InstanceTracker.GetInstancesList<GuiManager>())
            {
                var h = manager.history_contr;
                if (h?.active == true)
                {
                    h.position = config.gui_position;
                    h.graph_enabled = config.graph_enabled;
                    h.total_toggle = config.graph_totals_enabled;
                    manager.reset_update_time();
                }
            }
            Storage.TimeState.delta_time = config.delta_time;
        }

        /// <summary>
        /// Advances the shared time state with the run's fixed-step clock, but only while a run is
        /// running.
        /// </summary>
        static void fixed_update()
        {
            if (Run.instance?.isRunning == true)
            {
                Storage.TimeState.UpdateTime(Run.instance.fixedTime);
            }
        }

        void Awake()
        {
            panel_component = GetComponent<PanelComponent>();
        }

        /// <summary>
        /// OnDisable disposes the controller, so a panel shown again builds a new one whenever none
        /// is active.
        /// </summary>
        void OnEnable()
        {
            reset_update_time();

            if (history_contr?.active != true)
            {
                init_history_controller();
            }
        }

        /// <summary>
        /// Each frame first completes the graph work started by the previous StartSetGraph. If the
        /// graph is visible and a run exists, it redraws at most every min(delta_time, 0.2) seconds
        /// while the run is running, and every frame otherwise.
        /// </summary>
        void Update()
        {
            if (history_contr?.active != true)
            {
                return;
            }
            history_contr.FinishSetGraph();
            // With the graph hidden, labels and values are not refreshed here, only by the slider
            // and dropdown handlers.
            if (!history_contr.graph_enabled)
            {
                return;
            }
            Run run = Run.instance;
            if (run == null)
            {
                return;
            }
            // Example: delta_time 1 gives a 0.2 s threshold, and delta_time 0.1 gives 0.1 s.
            if (run.isRunning && run.time - last_update_time < Math.Min(Storage.TimeState.delta_time, 0.2f))
            {
                return;
            }
            last_update_time = run.time;
            update_gui();
            // The slider range is read back from TimeState on each redraw, so all panels share one
            // range.
            history_contr.slider_range = Storage.TimeState.slider_range;
            Components.TrackedInventory tinv = target_tinv;
            // A null target draws the global totals; the time window and step come from the shared
            // TimeState.
            history_contr.StartSetGraph(
                tinv != null ? new HistoryData(tinv.totals.time_history, tinv.totals.damageDealt) : new HistoryData(Storage.Totals.global_totals.time_history, Storage.Totals.global_totals.damageDealt),
                new TimeInfo(Storage.TimeState.time_range.x, Storage.TimeState.time_range.y, Storage.TimeState.delta_time),
                config.line_radius);
        }

        /// <summary>
        /// Saves the target and selected ids before disposing the controller. The field is nulled
        /// first so the manager reads as uninitialized even if saving throws, and the finally block
        /// still clears the flag and disposes. The saved index is static, so the next panel of the
        /// run opens on the same target.
        /// </summary>
        void OnDisable()
        {
            if (history_contr == null)
            {
                return;
            }
            var contr = history_contr;
            ignore_on_bep_config_changed = true;
            try
            {
                history_contr = null; // Destroyed
                target_dropdown_index = contr.target_dropdown_index;
                config.selected_ids.value = serializable_selected_ids.serialize(contr.selected_ids);
            }
            finally
            {
                ignore_on_bep_config_changed = false;
                contr?.Dispose();
            }
        }

        void OnDestroy()
        {
            InstanceTracker.Remove(this);
        }

        /// <summary>
        /// Labels come from TimeState's current window; then the values list is rebuilt for the
        /// current target.
        /// </summary>
        void update_gui()
        {
            history_contr.SetSliderLabels(Storage.TimeState.time_label.x, Storage.TimeState.time_label.y);
            send_values_list();
        }

        /// <summary>
        /// Fills the reused buffer from the selected player's inventory, or aggregates over all
        /// tracked inventories when there is no target.
        /// </summary>
        void send_values_list()
        {
            Components.TrackedInventory tinv = target_tinv;
            if (tinv != null)
            {
                tinv.fill_damage_entry_buffer(entries_buffer);
            }
            else
            {
                Components.TrackedInventory.fill_global_damage_entry_buffer(entries_buffer, all_tinvs);
            }
            history_contr.SetValuesList(entries_buffer);
        }

        /// <summary>
        /// Prepends a Global entry only when more than one inventory is tracked, and an empty
        /// player name becomes a single space. Example: two players give three entries, while one
        /// player gives one.
        /// </summary>
        void send_target_dropdown_list()
        {
            var tinvs = all_tinvs;
            var names = new List<string>(tinvs.Count + 1);
            if (tinvs.Count > 1)
            {
                names.Add("Global");
            }
            for (int i = 0; i < tinvs.Count; i++)
            {
                Components.TrackedInventory tinv = tinvs[i];
                string name = tinv.GetPlayerName();
                names.Add(string.IsNullOrEmpty(name) ? " " : name);
            }
            history_contr.SetDropdownList(names);
        }

        /// <summary>
        /// -128 is far enough in the past that run.time minus it exceeds Update's threshold of at
        /// most 0.2 s even at run time 0, so the next Update redraws.
        /// </summary>
        void reset_update_time()
        {
            last_update_time = -128;
        }

        // Show only while the scoreboard is open
        class OnScoreboard : MonoBehaviour
        {
            internal GuiManager gui_manager;

            /// <summary>
            /// Showing the scoreboard shows the panel, which runs GuiManager.OnEnable.
            /// </summary>
            void OnEnable()
            {
                gui_manager.gameObject.SetActive(true);
            }

            /// <summary>
            /// Hiding the scoreboard hides the panel unless the game-over report has pinned it.
            /// </summary>
            void OnDisable()
            {
                if (!gui_manager.force_enable)
                {
                    gui_manager.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Moves every UI document of its object 5000 units up and left, then destroys the whole
        /// object on its third Update, when counter reads 2 and exceeds 1.
        /// </summary>
        class Preloader : MonoBehaviour
        {
            int counter = 0;
            void Awake()
            {
                var docs = GetComponentsInChildren<UnityEngine.UIElements.UIDocument>();
                foreach (var doc in docs)
                {
                    doc.rootVisualElement.style.translate = new UnityEngine.UIElements.StyleTranslate(new UnityEngine.UIElements.Translate(-5000, -5000));
                }
            }
            void Update()
            {
                if (counter++ > 1)
                {
                    Destroy(gameObject);
                }
            }
        }

        // Remove from index when scene changes
        class Remover : MonoBehaviour
        {
            /// <summary>
            /// Set by on_hud_awake; while null, destruction leaves InstanceTracker untouched.
            /// </summary>
            internal GuiManager gui_manager;

            void OnDestroy()
            {
                if (gui_manager != null)
                {
                    InstanceTracker.Remove(gui_manager);
                }
            }
        }

        // State saving utils
        struct serializable_selected_ids
        {
            /// <summary>
            /// Reinterprets the ints as raw bytes, four per id in platform byte order, and
            /// base64-encodes them. Example: two ids give 8 bytes and 12 characters.
            /// </summary>
            internal static string serialize(ReadOnlySpan<int> ids)
            {
                return Convert.ToBase64String(MemoryMarshal.Cast<int, byte>(ids));
            }

            /// <summary>
            /// Decodes into a pooled buffer of length*3/4 bytes, enough for any valid base64 text:
            /// 12 characters rent at least 9 bytes and decode to 8, which gives 2 ints. Trailing
            /// bytes that do not fill a whole int are dropped. Invalid text or an exception is
            /// logged and yields the default ids, and the buffer is always returned to the pool.
            /// </summary>
            internal static int[] deserialize(string text)
            {
                var byte_array = ArrayPool<byte>.Shared.Rent(text.Length * 3 / 4);
                try
                {
                    if (Convert.TryFromBase64String(text, byte_array, out int len))
                    {
                        var ints = new int[len / 4];
                        MemoryMarshal.Cast<byte, int>(byte_array).Slice(0, len / 4).CopyTo(ints);
                        return ints;
                    }
                }
                catch (Exception e)
                {
                    log.error(e);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(byte_array);
                }
                log.error($"failed to deserialize selected ids, using default. input: {text}");
                return config.get_default_selected_ids();
            }
        }
    }

}
