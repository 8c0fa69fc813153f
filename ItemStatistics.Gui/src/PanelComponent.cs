/*
 * Holds the UI documents and templates for a HistoryController and, on each LateUpdate, moves the
 * separate graph panel to the screen position of graph_root in the list panel. CreateController
 * keeps the graph references of the controller it builds, so only the latest one is followed.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace ItemStatistics.Gui;

public sealed class PanelComponent: MonoBehaviour {
  /// <summary>
  /// Cached position marked as stale, so the next update_graph_position writes the position unless
  /// it happens to equal this value.
  /// </summary>
  static readonly Vector2 invalid_pos = new Vector2(-128.0f, -128.0f);

  [SerializeField]
  internal VisualTreeAsset list_entry_template;
  [SerializeField]
  internal VisualTreeAsset legend_entry_template;
  [SerializeField]
  internal UIDocument list_panel;
  [SerializeField]
  internal UIDocument graph_panel;

  VisualElement graph_root;
  PanelSettings panel_settings;
  VisualElement graph_container;

  public HistoryController<T> CreateController<T>() where T: struct, IEntry, System.IComparable<T> {
    HistoryController<T> controller = new HistoryController<T>(this);
    graph_root = controller.graph_root;
    graph_container = controller.graph_container;
    panel_settings = controller.panel_settings;
    graph_pos = invalid_pos;
    return controller;
  }

  void LateUpdate() {
    if (graph_root?.enabledInHierarchy != true || graph_container == null) {
      graph_pos = invalid_pos;
      return;
    }

    update_graph_position();
  }

  Vector2 graph_pos = invalid_pos;

  internal void update_graph_position() {
    Rect parent_pos = graph_root.worldBound;
    // worldBound is divided by the resolved scale, e.g. an x of 400 at scale 2 places the graph at
    // 200.
    Vector2 new_pos = new Vector2(parent_pos.x / panel_settings.m_ResolvedScale, parent_pos.y / panel_settings.m_ResolvedScale);
    if (new_pos == graph_pos) {
      return;
    }

    graph_pos = new_pos;
    graph_container.transform.position = graph_pos;
  }
}
