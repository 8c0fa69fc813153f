/*
 * Drives a UI Toolkit statistics panel: a ListView of entries whose clicks toggle ids in a shared
 * selection set, sliders and a dropdown whose changes are forwarded as events, and a legend plus
 * graph image built from the selected entries. Callers hand in the entry list with SetValuesList,
 * then draw in two steps: StartSetGraph launches a DrawGraph job with one line per selected entry
 * plus an optional total, and FinishSetGraph completes it and copies the pixels into a texture.
 * The legend and the graph walk the selection set in the same order, so legend colors match line
 * colors. Dispose releases the texture and the native buffer.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using MathF = System.MathF;

namespace ItemStatistics.Gui;

public sealed class HistoryController<T>: System.IDisposable where T: struct, IEntry, System.IComparable<T> {
  /// <summary>
  /// Base graph size in pixels before dividing by the panel scale and multiplying by
  /// graph_dimension_mult; e.g. WIDTH 512 at scale 2 with a multiplier of 1.5 gives 384.
  /// </summary>
  const int WIDTH = 512;
  const int HEIGHT = 256;

  bool _active = true;
  public bool active => _active;

  readonly VisualTreeAsset list_entry_template;
  readonly VisualTreeAsset legend_entry_template;

  readonly PanelComponent panel_component;
  readonly VisualElement root;
  internal readonly VisualElement graph_root;
  internal readonly VisualElement graph_container;
  internal readonly PanelSettings panel_settings;

  readonly Label timestamp_label;
  readonly Slider timestamp_slider;
  readonly Label period_label;
  readonly Slider period_slider;
  readonly DropdownField target_dropdown;
  readonly ListView ui_list;
  readonly VisualElement legend_block;
  readonly Image image;
  readonly Button graph_button;
  readonly Button total_button;

  /// <summary>
  /// Ids chosen for plotting; an id missing from the current list stays selected but is skipped
  /// when drawing and in the legend.
  /// </summary>
  readonly HashSet<int> _selected_ids = new HashSet<int>();

  Texture2D graph_texture;
  /// <summary>
  /// Pixel buffer given to the draw job as its output and taken back from the job handle by
  /// FinishSetGraph; it is disposed in Dispose.
  /// </summary>
  NativeArray<Color32> color_buffer;
  DrawGraph draw_graph_handle;
  readonly List<ItemParams> params_buffer = new List<ItemParams>();
  List<T> list = new List<T>();
  /// <summary>
  /// Entry count at the last SetValuesList, so the legend is rebuilt only when the count changes.
  /// </summary>
  int prev_list_count;

  private bool _graph_enabled = true;
  private Vector2 _graph_dimension_mult;
  private bool _total_toggle;

  public event System.Action<SliderRange> on_slider_changed;
  public event System.Action<int, string> on_dropdown_changed;
  public event System.Action<Vector2, bool> on_config_changed;

  public SliderRange slider_range {
    get => new SliderRange(period_slider.value, timestamp_slider.value);
    set {
      period_slider.value = value.period;
      timestamp_slider.value = value.end;
    }
  }

  bool target_dropdown_enabled {
    get => target_dropdown.style.display.value == DisplayStyle.Flex;
    set => target_dropdown.style.display = new StyleEnum<DisplayStyle>(value ? DisplayStyle.Flex : DisplayStyle.None);
  }

  public int target_dropdown_index {
    get => target_dropdown.index;
    set => target_dropdown.index = value;
  }

  public int[] selected_ids {
    get => _selected_ids?.ToArray();
    // Replaces the whole selection and refreshes both the row highlights and the legend; it does
    // not raise on_config_changed.
    set {
      _selected_ids.Clear();
      for (int i = 0; i < value.Length; ++i) {
        _selected_ids.Add(value[i]);
      }
      ui_list.RefreshItems();
      update_legend();
    }
  }

  public Vector2 position {
    get => root.transform.position;
    set {
      // Also moves the separate graph panel at once instead of waiting for the next LateUpdate.
      root.transform.position = value;
      panel_component.update_graph_position();
    }
  }

  public bool graph_enabled {
    get => _graph_enabled;
    set {
      StyleEnum<DisplayStyle> style = new StyleEnum<DisplayStyle>(value ? DisplayStyle.Flex : DisplayStyle.None);
      graph_container.style.display = style;
      legend_block.style.display = style;

      _graph_enabled = value;
    }
  }

  public Vector2 graph_dimension_mult {
    set {
      _graph_dimension_mult = value;

      // Resizes the image and legend right away; the texture only takes the new size on the next
      // draw, when StartSetGraph reads _graph_dimension_mult.
      image.style.width = legend_block.style.width = (float)WIDTH / panel_settings.m_ResolvedScale * value.x;
      image.style.height = (float)HEIGHT / panel_settings.m_ResolvedScale * value.y;
    }
  }

  public bool total_toggle {
    get => _total_toggle;
    set {
      _total_toggle = value;
      total_button.text = _total_toggle ? "A" : "T";
    }
  }

  internal Vector2 bounds {
    get {
      Rect bounds = root.worldBound;
      Rect graph_bounds = graph_container.worldBound;
      float scale = panel_settings.m_ResolvedScale;

      // Width is the wider of the list panel and the graph, and height is their sum; the graph
      // rect is multiplied by the scale, e.g. a graph 100 high at scale 2 adds 200.
      return new Vector2(MathF.Max(bounds.width, graph_bounds.width * scale), bounds.height + graph_bounds.height * scale);
    }
  }

  internal HistoryController(PanelComponent panel) {
    panel_component = panel;
    UIDocument ui_list_panel = panel.list_panel;

    panel_settings = ui_list_panel.panelSettings;
    root = ui_list_panel.rootVisualElement.Q<VisualElement>("main_container");
    graph_root = root.Q<VisualElement>("graph_root");
    // The graph lives in a second UIDocument, so it is not laid out with the list; PanelComponent
    // moves it to follow graph_root.
    graph_container = panel.graph_panel.rootVisualElement.Q<VisualElement>("graph_container");
    legend_entry_template = panel.legend_entry_template;
    list_entry_template = panel.list_entry_template;
    ui_list = root.Q<ListView>("list_view");
    fill_list_view();

    timestamp_label = root.Q<Label>("timestamp_label");
    period_label = root.Q<Label>("period_label");
    timestamp_slider = root.Q<Slider>("timestamp_slider");
    period_slider = root.Q<Slider>("period_slider");
    timestamp_slider.RegisterValueChangedCallback(_ => { trigger_slider_change(); });
    period_slider.RegisterValueChangedCallback(_ => { trigger_slider_change(); });

    target_dropdown = root.Q<DropdownField>("target_dropdown");
    VisualElement dropdown_label = target_dropdown.Children().First();
    dropdown_label.style.paddingTop = 1;
    dropdown_label.style.paddingBottom = 1;
    target_dropdown.RegisterValueChangedCallback(_ => { trigger_dropdown_changed(); });

    graph_button = root.Q<Button>("graph_button");
    graph_button.clicked += on_graph_toggle_clicked;

    total_button = root.Q<Button>("total_button");
    total_button.clicked += on_total_toggle_clicked;

    legend_block = graph_container.Q<VisualElement>("legend_block");
    image = graph_container.Q<Image>("graph_image");

    // Both drag handles are given root, and a finished drag reports the new position through
    // on_config_changed.
    new DragManipulator<T>(root.Q<VisualElement>("list_container"), root, this).on_move_finished = trigger_config_changed;
    new DragManipulator<T>(graph_container, root, this).on_move_finished = trigger_config_changed;
  }

  void fill_list_view() {
    ui_list.makeItem = () => {
      TemplateContainer visual_element = list_entry_template.Instantiate();
      // Each pooled row keeps its controller in userData so that bindItem can rebind it to another
      // entry when the ListView recycles the row.
      visual_element.userData = new HistoryEntryController<T>(this, visual_element);
      return visual_element;
    };
    ui_list.bindItem = (item, index) => {
      (item.userData as HistoryEntryController<T>)?.SetData(list[index]);
    };
  }

  public void SetValuesList(List<T> list) {
    // The ListView and find_entry share this list instance, so changes to its contents show up
    // only after the next refresh.
    ui_list.itemsSource = this.list = list;
    ui_list.RefreshItems();

    // Legend labels and colors are rebuilt only when the entry count changes; a list of the same
    // size with different entries keeps the old legend until the selection changes.
    if (prev_list_count != list.Count) {
      prev_list_count = list.Count;
      update_legend();
    }
  }

  void trigger_slider_change() {
    on_slider_changed?.Invoke(new SliderRange(period_slider.value, timestamp_slider.value));
  }

  public void SetSliderLabels(float period, float end) {
    // Infinities mark the open ends: a NegativeInfinity period shows Full and a PositiveInfinity
    // end shows Now; other values are seconds shown as minutes:seconds, e.g. 125 gives 02:05.
    if (period == float.NegativeInfinity) {
      period_label.text = "Period: Full";
    } else {
      period_label.text = string.Format("Period: {0:00}:{1:00}", (int)period / 60, (int)period % 60);
    }

    if (end == float.PositiveInfinity) {
      timestamp_label.text = "Timestamp: Now";
      timestamp_label.style.color = new StyleColor(Color.white);
    } else {
      timestamp_label.text = string.Format("Timestamp: {0:00}:{1:00}", (int)end / 60, (int)end % 60);
      timestamp_label.style.color = new StyleColor(new Color(1, 165.0f / 255.0f, 0, 1));
    }
  }

  public void SetDropdownList(List<string> list) {
    target_dropdown.choices = list;
    // The dropdown is hidden when there is at most one target, and listeners learn the current
    // index straight away; an index of -1 reports a null name.
    target_dropdown_enabled = list.Count > 1;
    trigger_dropdown_changed();
  }

  void trigger_dropdown_changed() {
    int index = target_dropdown.index;
    on_dropdown_changed?.Invoke(index, index >= 0 ? target_dropdown.choices[index] : null);
  }

  #region Graph Drawing

  public void StartSetGraph(HistoryData total_history, TimeInfo range, float line_radius) {
    if (!_active) {
      Debug.LogError("[is] tried to start set graph on a disposed instance");
      return;
    }

    // A job that is still running is completed first, so its handle and output buffer are not lost
    // when replaced.
    if (draw_graph_handle.active) {
      Debug.LogError("[is] starting a draw job while one is still active");
      FinishSetGraph();
    }

    params_buffer.Clear();
    
    // The total line goes first in a fixed gray and does not use up a palette color.
    if (total_toggle) {
      params_buffer.Add(new ItemParams {
        data = total_history,
        color = new Color32(64, 64, 64, 196),
      });
    }

    // j counts only entries found in the list, the same way i does in update_legend; with ten
    // palette colors the eleventh drawn item reuses colors[0].
    int j = 0;
    foreach (int id in _selected_ids) {
      ref T entry = ref find_entry(id);
      if (!UnsafeUtils.IsNullRef(ref entry)) {
        params_buffer.Add(new ItemParams {
          data = entry.data,
          color = HistoryController.colors[j++ % HistoryController.colors.Length],
        });
      }
    }

    // Target size follows graph_dimension_mult: WIDTH / scale * mult.x, rounded, e.g. 512 / 2 * 1
    // = 256 pixels wide.
    DrawGraph.Params draw_params = new DrawGraph.Params {
      time_info = range,
      items = params_buffer,
      width = Mathf.RoundToInt((float)WIDTH / panel_settings.m_ResolvedScale * _graph_dimension_mult.x),
      height = Mathf.RoundToInt((float)HEIGHT / panel_settings.m_ResolvedScale * _graph_dimension_mult.y),
      line_radius = line_radius,
      color_output = color_buffer,
    };

    draw_graph_handle = DrawGraph.start_draw_job(draw_params);
    params_buffer.Clear();
  }

  public void FinishSetGraph() {
    // When the handle returns a buffer that is not created, there is nothing to show and the
    // texture keeps its last image.
    color_buffer = draw_graph_handle.Finish();
    if (!color_buffer.IsCreated) {
      return;
    }

    int width = draw_graph_handle.width;
    int height = draw_graph_handle.height;
    // The texture is made on the first result and resized only when the job size differs; the
    // image and legend widths then switch to the texture's pixel size.
    if (!graph_texture) {
      graph_texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
      
      image.style.width = legend_block.style.width = width;
      image.style.height = height;
      image.image = graph_texture;
    } else if (graph_texture.width != width || graph_texture.height != height) {
      graph_texture.Reinitialize(width, height, TextureFormat.RGBA32, false);

      image.style.width = legend_block.style.width = width;
      image.style.height = height;
    }

    // SetPixelData takes width * height RGBA32 pixels; Apply(false) uploads them without building
    // mipmaps.
    graph_texture.SetPixelData(color_buffer, 0);
    graph_texture.Apply(false);
  }

  #endregion

  #region Legend

  internal bool is_id_enabled(int id) {
    return _selected_ids.Contains(id);
  }

  /// <summary>
  /// Returns true when the id was selected before the call and has now been removed.
  /// </summary>
  internal bool toggle_id(int id) {
    bool removed = _selected_ids.Remove(id);

    if (!removed) {
      _selected_ids.Add(id);
    }

    update_legend();
    trigger_config_changed();
    return removed;
  }

  void update_legend() {
    int i = 0;
    // Children are copied to a list first because new legend rows are added to legend_block inside
    // the loop; existing rows are reused in order, missing ones are instantiated, and leftover
    // rows are removed afterwards.
    var enumerator = legend_block.Children().ToList().GetEnumerator();

    foreach (int id in _selected_ids) {
      ref T entry = ref find_entry(id);
      if (!UnsafeUtils.IsNullRef(ref entry)) {
        VisualElement current;
        if (enumerator.MoveNext()) {
          current = enumerator.Current;
        } else {
          current = legend_entry_template.Instantiate();
          legend_block.Add(current);
        }

        set_legend_entry(current, entry.label, HistoryController.colors[i++ % HistoryController.colors.Length]);
      }
    }

    while (enumerator.MoveNext()) {
      legend_block.Remove(enumerator.Current);
    }
  }

  void set_legend_entry(VisualElement legend_entry, string text, Color color) {
    VisualElement dash = legend_entry.Q<VisualElement>("dash");
    Label label = legend_entry.Q<Label>("label");
    dash.style.backgroundColor = new StyleColor(color);
    // Font size is divided by the panel scale to keep a fixed pixel size, e.g. scale 2 gives 5.
    label.style.fontSize = new StyleLength(MathF.Round(10.0f / panel_settings.m_ResolvedScale));
    label.text = text;
  }

  #endregion

  void on_graph_toggle_clicked() {
    graph_enabled = !_graph_enabled;
    graph_button.text = _graph_enabled ? "-" : "+";
    ui_list.RefreshItems();
    trigger_config_changed();
  }

  void on_total_toggle_clicked() {
    total_toggle = !_total_toggle;
    trigger_config_changed();
  }

  /// <summary>
  /// Linear search over the list's backing array that returns a reference into it, so callers read
  /// the entry without copying; a null reference means the id is absent, and the reference holds
  /// only until the list is replaced or grows.
  /// </summary>
  ref T find_entry(int id) {
    int count = list.Count;
    T[] array = UnsafeUtils.get_array(list);
    for (int i = 0; i < count; ++i) {
      if (array[i].id == id) {
        return ref array[i];
      }
    }

    return ref UnsafeUtils.NullRef<T>();
  }

  void trigger_config_changed() {
    on_config_changed?.Invoke(position, graph_enabled);
  }

  public void Dispose() {
    // Later calls do nothing, and StartSetGraph refuses to run once _active is false.
    if (!_active) {
      return;
    }

    if (graph_texture) {
      Object.Destroy(graph_texture);
    }
    // A running job is completed first, so the buffer it hands back is disposed as well.
    if (draw_graph_handle.active) {
      color_buffer = draw_graph_handle.Finish();
    }
    if (color_buffer.IsCreated) {
      color_buffer.Dispose();
    }

    _active = false;
  }

  ~HistoryController() => Dispose();
}

/// <summary>
/// Palette shared by every HistoryController&lt;T&gt;; selected entries are colored by their
/// position in the selection and cycle after ten.
/// </summary>
internal static class HistoryController {
  internal static readonly Color32[] colors = new Color32[] {
    Color.red,
    Color.green,
    Color.blue,
    Color.yellow,
    Color.cyan,
    Color.magenta,
    new Color32(0, 128, 0, 255),
    new Color32(255, 165, 0, 255),
    new Color32(138, 43, 226, 255),
    new Color32(70, 130, 180, 255),
  };
}
