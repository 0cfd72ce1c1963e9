/*
 * Canvas control that owns a VisualTextEditor and forwards mouse, keyboard, text and IME events to
 * it. The constructor creates the editor first, then the keyboard handler, the VisualHost that
 * shows the editor's visual, and the ContentChanged subscription that redraws it. Once the control
 * joins a window, the source handler hands that HwndSource to the keyboard handler and to the
 * editor. The IME overrides pass straight through to TextEditor. Focus is taken on every render
 * and mouse down so keys reach this control.
 */
namespace FormulaTextEditor.Controls
{
    using FormulaTextEditor.Data;
    using FormulaTextEditor.Visuals;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;


    public class MMFormulaTextEditor : IKeyboardOwner
    {

        #region Fields
        /// <summary>
        /// window
        /// </summary>
        HwndSource source;
        /// <summary>
        /// WPF window
        /// </summary>
        public Window sourceWindow;
        /// <summary>
        /// WPF keyboard handler
        /// </summary>
        private WpfKeyboardHandler KeyboardHandler;
        public bool IMEActived;
        public VisualTextEditor TextEditor;
        private VisualHost _visualHost;
        private string originalText;
        #endregion

        /// <summary>
        /// Initializes static members of the <see cref="MMFormulaTextEditor"/> class.
        /// </summary>
        static MMFormulaTextEditor()
        {
            // Points the default style key at this type, so a theme style keyed to
            // MMFormulaTextEditor is the one applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MMFormulaTextEditor), new FrameworkPropertyMetadata(typeof(MMFormulaTextEditor)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MMFormulaTextEditor"/> class.
        /// </summary>
        public MMFormulaTextEditor()
        {
            this.Focusable = true;
            // TextEditor must exist before LoadVisualElement adds it to the host and before
            // ContentChanged is wired.
            TextEditor = new VisualTextEditor(this);
            this.KeyboardHandler = new WpfKeyboardHandler(this);
            PresentationSource.AddSourceChangedHandler(this, new SourceChangedEventHandler(this.PresentationSourceChangedHandler));
            UseLayoutRounding = true;
            LoadVisualElement();
            this.Background = Brushes.Orange;
        
            TextEditor.ContentChanged += TextEditor_ContentChanged;
        }

        private void TextEditor_ContentChanged()
        {
            // Redraws on every content change, apart from WPF's own render pass.
            TextEditor.Render(default(Size));
        }

        private void LoadVisualElement()
        {
            _visualHost = new VisualHost();
            _visualHost.Visuals = new List<Visual>();
            _visualHost.AddVisual(TextEditor);
            Children.Add(_visualHost);
        }


        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            TextEditor.Render(default(Size));
            SetFocus();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken before the editor sees the click, so later key presses come to this
            // control.
            SetFocus();
            TextEditor.OnMouseDown(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            TextEditor.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            TextEditor.OnMouseMove(e, true);
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            TextEditor.OnMouseLeftButtonUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            TextEditor.OnKeyDown(e);
            base.OnPreviewKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            TextEditor.OnKeyUp(e);
            base.OnKeyUp(e);
        }

        public override void OnIMEInput()
        {
            TextEditor.OnIMEInput();
        }
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            TextEditor.OnTextInput(e);
        }

        public void SetFocus()
        {
            this.Focus();
            // Sets element focus, logical focus within the focus scope, and keyboard focus, in
            // that order.
            FocusManager.SetFocusedElement(this, this);
            Keyboard.Focus(this);
        }


        #region Source

        private void PresentationSourceChangedHandler(object sender, SourceChangedEventArgs args)
        {
            if (args.NewSource != null)
            {
                // The explicit cast throws InvalidCastException if the new source is not an
                // HwndSource. A null NewSource, as when the control leaves its window, is ignored
                // and the old source is kept.
                this.source = (HwndSource)args.NewSource;
                _ = source.CompositionTarget.TransformToDevice;

                this.KeyboardHandler.RegisterRouteEvent(this.source);

                TextEditor.SetFocus(this.source);
            }

        }

        #endregion

        public override void OnIMEStartComposition()
        {
            TextEditor.OnIMEStartComposition();
        }

        public override void OnIMEComposition(string text)
        {
            TextEditor.OnIMEComposition(text);
        }

        public override void OnIMEEndComposition()
        {
            TextEditor.OnIMEEndComposition();
        }

        public override void UpdateCompositionBounds(List<Rect> bounds)
        {
            // Stores the list reference on the keyboard handler without copying it, so later
            // changes to the list are seen there.
            this.KeyboardHandler.compositionBounds = bounds;
        }
    }
}
