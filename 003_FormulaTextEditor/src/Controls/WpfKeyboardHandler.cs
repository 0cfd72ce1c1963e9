/*
 * Input-method bridge for an IKeyboardOwner: hooks the window's message procedure and, while the owner
 * has keyboard focus, turns the WM_IME_* messages into the owner's composition calls and places the
 * composition and candidate windows at the first of compositionBounds (owner coordinates).
 */
namespace FormulaTextEditor.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    /// Each owner gets one instance. RegisterRouteEvent must be given the window's HwndSource
    /// before IME messages reach the owner, and the owner fills compositionBounds so that the
    /// windows can be placed.
    /// </summary>
    public class WpfKeyboardHandler
    {
        private const int WM_IME_STARTCOMPOSITION = 0x010D;
        private const int WM_IME_ENDCOMPOSITION = 0x010E;
        private const int WM_IME_COMPOSITION = 0x010F;
        private const int GCS_COMPSTR = 0x0008;
        private const int GCS_RESULTSTR = 0x0800;
        private const int CFS_POINT = 0x0002;
        private const int CFS_CANDIDATEPOS = 0x0040;

        /// <summary>
        /// The fields follow the native candidate form layout in order: index, style, position,
        /// then the exclusion rectangle. Sequential layout keeps that order for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CandidateForm
        {
            public int Index;
            public int Style;
            public int X, Y;
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// The fields follow the native composition form layout in order: style, position, then the
        /// area rectangle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CompositionForm
        {
            public int Style;
            public int X, Y;
            public int Left, Top, Right, Bottom;
        }

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);

        [DllImport("imm32.dll")]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

        [DllImport("imm32.dll")]
        private static extern int ImmGetCompositionStringW(IntPtr hIMC, int dwIndex, byte[] lpBuf, int dwBufLen);

        [DllImport("imm32.dll")]
        private static extern bool ImmSetCandidateWindow(IntPtr hIMC, ref CandidateForm lpCandidate);

        [DllImport("imm32.dll")]
        private static extern bool ImmSetCompositionWindow(IntPtr hIMC, ref CompositionForm lpCompForm);

        private readonly IKeyboardOwner owner;
        private HwndSource source;

        /// <summary>
        /// This list is public and mutable, and only element 0 is read: a rectangle in owner
        /// coordinates whose top-right corner anchors the IME windows.
        /// </summary>
        public List<Rect> compositionBounds = new List<Rect>();

        public WpfKeyboardHandler(IKeyboardOwner owner)
        {
            this.owner = owner;
        }

        public void RegisterRouteEvent(HwndSource source)
        {
            // The previous source is unhooked first, so switching windows never leaves two hooks
            // feeding the same owner.
            this.source?.RemoveHook(WndProc);
            this.source = source;
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Without keyboard focus in the owner, the message is left unhandled and passes on.
            if (!owner.IsKeyboardFocusWithin)
            {
                return IntPtr.Zero;
            }
            switch (msg)
            {
                case WM_IME_STARTCOMPOSITION:
                    // A start notifies both composition start and input, then positions the
                    // windows before any text arrives.
                    owner.OnIMEStartComposition();
                    owner.OnIMEInput();
                    PlaceWindows(hwnd);
                    // Setting handled stops these messages from reaching later hooks and the
                    // window's default procedure.
                    handled = true;
                    break;

                case WM_IME_COMPOSITION:
                    // the result string, when there is one, is what the composition commits
                    var index = ((int)lParam & GCS_RESULTSTR) != 0 ? GCS_RESULTSTR : GCS_COMPSTR;
                    // When the message carries both flags, only the committed result string is
                    // read and passed on.
                    owner.OnIMEComposition(GetCompositionString(hwnd, index));
                    PlaceWindows(hwnd);
                    handled = true;
                    break;

                case WM_IME_ENDCOMPOSITION:
                    owner.OnIMEEndComposition();
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        private static string GetCompositionString(IntPtr hwnd, int index)
        {
            var context = ImmGetContext(hwnd);
            try
            {
                // The first call, with a null buffer, returns the length in bytes of UTF-16 text,
                // for example 4 for "ab". Zero or a negative error code gives an empty string.
                var length = ImmGetCompositionStringW(context, index, null, 0);
                if (length <= 0)
                {
                    return "";
                }
                var buffer = new byte[length];
                ImmGetCompositionStringW(context, index, buffer, length);
                return Encoding.Unicode.GetString(buffer);
            }
            finally
            {
                // The context is released in finally, so it is returned even if decoding throws.
                ImmReleaseContext(hwnd, context);
            }
        }

        private void PlaceWindows(IntPtr hwnd)
        {
            // Nothing is placed until the owner has supplied bounds and the source has a root
            // visual.
            if (compositionBounds == null || compositionBounds.Count == 0 || source?.RootVisual == null)
            {
                return;
            }
            var bounds = compositionBounds[0];
            // The corner is mapped from owner coordinates to root coordinates, then to device
            // pixels; at 150% scaling, a root point (100, 20) becomes (150, 30).
            var point = owner.TransformToAncestor(source.RootVisual).Transform(new Point(bounds.Right, bounds.Top));
            point = source.CompositionTarget.TransformToDevice.Transform(point);
            var context = ImmGetContext(hwnd);
            // Both the composition window and the candidate list are placed at the same point,
            // with its coordinates truncated to integers.
            var composition = new CompositionForm { Style = CFS_POINT, X = (int)point.X, Y = (int)point.Y };
            ImmSetCompositionWindow(context, ref composition);
            var candidate = new CandidateForm { Style = CFS_CANDIDATEPOS, X = (int)point.X, Y = (int)point.Y };
            ImmSetCandidateWindow(context, ref candidate);
            ImmReleaseContext(hwnd, context);
        }
    }
}
