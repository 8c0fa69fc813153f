/*
 * Binds one ListView row to an entry: SetData writes the percentage label, sizes the bar to the
 * entry's portion and shows the highlight when the parent controller has the id selected, and the
 * row button toggles that id through the parent.
 */
using UnityEngine.UIElements;

namespace ItemStatistics.Gui;

internal sealed class HistoryEntryController<T> where T: struct, IEntry, System.IComparable<T> {
  readonly HistoryController<T> parent_controller;
  readonly Label name_label;
  readonly VisualElement bar_element;
  readonly VisualElement selected_element;
  readonly Button button;

  /// <summary>
  /// Id of the entry bound last, because pooled rows are rebound to different entries.
  /// </summary>
  int current_id;

  public HistoryEntryController(HistoryController<T> parent_controller, VisualElement visualElement) {
    this.parent_controller = parent_controller;

    name_label = visualElement.Q<Label>("list_entry_label");
    bar_element = visualElement.Q<VisualElement>("portion_bar");
    selected_element = visualElement.Q<VisualElement>("selected_background");
    button = visualElement.Q<Button>("button");

    button.clicked += on_clicked;
  }

  public void SetData(T entry) {
    current_id = entry.id;

    string label = entry.label;
    float percent = entry.portion * 100.0f;

    // Portions of 3% and up show no decimals followed by two spaces, smaller ones show one
    // decimal, e.g. 0.012 gives 1.2%; NaN fails the first comparison and shows 0%.
    name_label.text = percent >= 3.0f ? $"{percent,2:f0}%  {label}" :
      float.IsNaN(percent) ? $"0% {label}" : $"{percent,2:f1}% {label}";

    bar_element.style.width = new Length(entry.portion * 100.0f, LengthUnit.Percent);
    set_button_state(parent_controller.is_id_enabled(entry.id));
  }

  void set_button_state(bool selected) {
    selected_element.style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
  }

  void on_clicked() {
    set_button_state(!parent_controller.toggle_id(current_id));
  }
}
