/*
 * Abstract canvas base for controls that receive IME composition start, update and end,
 * composition bounds and input notifications.
 */
namespace FormulaTextEditor.Controls
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    public abstract class IKeyboardOwner : Canvas
    {
        public abstract void OnIMEStartComposition();
        public abstract void OnIMEComposition(string text);
        public abstract void OnIMEEndComposition();
        public abstract void UpdateCompositionBounds(List<Rect> bounds);

        public abstract void OnIMEInput();
    }
}
