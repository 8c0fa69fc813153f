/*
 * Moves a card around the screen by dragging its target element. Pressing records the root's
 * position and the pointer position and captures the pointer. Each move sets the history
 * controller's position to the start position plus the pointer offset, clamped so the card, sized
 * by bounds, stays within the panel's visual tree. Releasing gives up the capture and fires
 * on_move_finished, and losing capture clears enabled so later moves are ignored until the next
 * press.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ItemStatistics.Gui {
    sealed internal class DragManipulator<T> : PointerManipulator where T : struct, IEntry, IComparable<T> {
        internal Action? on_move_finished;
        bool enabled;
        Vector2 target_start_position;
        Vector3 pointer_start_position;

        readonly VisualElement root;
        readonly HistoryController<T> history_contr;

        public DragManipulator(VisualElement target, VisualElement root, HistoryController<T> history_contr) {
            this.target = target;
            this.root = root;
            this.history_contr = history_contr;
        }
        protected override void RegisterCallbacksOnTarget() {
            target.RegisterCallback<PointerDownEvent>(PointerDownHandler);
            target.RegisterCallback<PointerMoveEvent>(PointerMoveHandler);
            target.RegisterCallback<PointerUpEvent>(PointerUpHandler);
            target.RegisterCallback<PointerCaptureOutEvent>(PointerCaptureOutHandler);
        }
        protected override void UnregisterCallbacksFromTarget() {
            target.UnregisterCallback<PointerDownEvent>(PointerDownHandler);
            target.UnregisterCallback<PointerMoveEvent>(PointerMoveHandler);
            target.UnregisterCallback<PointerUpEvent>(PointerUpHandler);
            target.UnregisterCallback<PointerCaptureOutEvent>(PointerCaptureOutHandler);
        }

        void PointerDownHandler(PointerDownEvent evt) {
            target_start_position = root.transform.position;
            pointer_start_position = evt.position;
            PointerCaptureHelper.CapturePointer(target, evt.pointerId);
            enabled = true;
        }
        void PointerMoveHandler(PointerMoveEvent evt) {
            if(!enabled || !PointerCaptureHelper.HasPointerCapture(target, evt.pointerId)) {
                return;
            }
            // Example: a pointer that started at (100, 50) and is now at (130, 40) gives an offset
            // of (30, -10), so a start position of (200, 200) becomes (230, 190) before clamping.
            Vector2 offset = evt.position - pointer_start_position;
            Vector2 card_size = history_contr.bounds;
            Rect parent_size = root.panel.visualTree.worldBound;
            // Clamping keeps the top-left corner at or below and right of the origin, and keeps
            // the right and bottom edges inside the panel's width and height.
            history_contr.position = new Vector2(
                Mathf.Clamp(target_start_position.x + offset.x, 0, parent_size.width - card_size.x),
                Mathf.Clamp(target_start_position.y + offset.y, 0, parent_size.height - card_size.y)
            );
        }
        void PointerUpHandler(PointerUpEvent evt) {
            if(!enabled || !PointerCaptureHelper.HasPointerCapture(target, evt.pointerId)) {
                return;
            }
            PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
            on_move_finished?.Invoke();
        }

        void PointerCaptureOutHandler(PointerCaptureOutEvent evt) {
            // This is the only place enabled is cleared; it runs after PointerUpHandler releases
            // the capture or when the capture is lost some other way.
            if(enabled) {
                enabled = false;
            }
        }
    }
}
