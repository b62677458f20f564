/*
 * Serves UI Automation for panel forms that have a close control. The form's WndProc hands each
 * message to Answer. On a WM_GETOBJECT root request, Answer returns a PanelProvider that is
 * created once and kept in the caller's ref slot; on WM_DESTROY it releases that provider. The
 * provider is a fragment root that describes the panel as a pane whose single child is a
 * CloseButton fragment, and the two reach each other through Navigate, get_FragmentRoot and the
 * button's root field. The button's position, enabled state and press all read the shared form,
 * and the press is posted to the form's UI thread through PanelClose.Press.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calsavel
{
    // Exposes a panel form's close control to UI Automation as a button element of its own,
    // so that a screen reader can find and press it.
    //
    // The provider is created lazily: the first time the panel is asked for its UIA root.
    internal sealed class PanelProvider : Uia.IRawElementProviderSimple, Uia.IRawElementProviderFragment,
        Uia.IRawElementProviderFragmentRoot
    {
        private const int WM_DESTROY = 2;
        private const int WM_GETOBJECT = 61;
        /// <summary>
        /// Object id that UIA puts in the lParam of WM_GETOBJECT when it asks a window for its root
        /// provider.
        /// </summary>
        private const int UiaRootObjectId = -25;

        /// <summary>
        /// Option flags are combined with bitwise OR when returned from get_ProviderOptions.
        /// </summary>
        private const int ProviderOptions_ServerSideProvider = 0x2;
        private const int ProviderOptions_ProviderOwnsSetFocus = 0x10;
        private const int ProviderOptions_UseComThreading = 0x20;

        private const int UIA_InvokePatternId = 10000;

        private const int UIA_ControlTypePropertyId = 30003;
        private const int UIA_NamePropertyId = 30005;
        private const int UIA_IsEnabledPropertyId = 30010;
        private const int UIA_AutomationIdPropertyId = 30011;
        private const int UIA_HelpTextPropertyId = 30013;
        private const int UIA_IsControlElementPropertyId = 30016;
        private const int UIA_IsContentElementPropertyId = 30017;

        private const int UIA_ButtonControlTypeId = 50000;
        private const int UIA_PaneControlTypeId = 50033;

        private const int NavigateDirection_Parent = 0;
        private const int NavigateDirection_FirstChild = 3;
        private const int NavigateDirection_LastChild = 4;

        private const int UiaAppendRuntimeId = 3;

        /// <summary>
        /// unchecked is needed because 0x80040200 is larger than int.MaxValue, so it is stored as a
        /// negative HRESULT.
        /// </summary>
        private const int UIA_E_ELEMENTNOTENABLED = unchecked((int)0x80040200);

        private readonly Form f;
        /// <summary>
        /// Built once in the constructor, so Navigate and ElementProviderFromPoint always hand back
        /// the same child object.
        /// </summary>
        private readonly CloseButton close;

        // Answers automation queries on behalf of panel f. Returns true when it handled the
        // message. Called from the form's WndProc.
        internal static bool Answer(Form f, ref PanelProvider p, ref Message m)
        {
            // After releasing, the message is not WM_GETOBJECT, so Answer returns false and the
            // form still runs its normal WM_DESTROY handling.
            if (m.Msg == WM_DESTROY && p != null)
            {
                // Releases the provider the automation runtime holds for this window.
                Uia.UiaReturnRawElementProvider(m.HWnd, IntPtr.Zero, IntPtr.Zero, null);
                p = null;
            }
            // Only the low 32 bits of lParam are compared, so a sign-extended -25 on 64-bit still
            // matches. Forms for which PanelClose.Has is false are left to default handling.
            if (m.Msg != WM_GETOBJECT || (int)m.LParam.ToInt64() != UiaRootObjectId || !PanelClose.Has(f))
                return false;
            // The wParam and lParam are passed back exactly as received.
            m.Result = Uia.UiaReturnRawElementProvider(m.HWnd, m.WParam, m.LParam, p ?? (p = new PanelProvider(f)));
            return true;
        }

        private PanelProvider(Form f)
        {
            this.f = f;
            this.close = new CloseButton(this);
        }

        // The panel itself is a pane whose only child is the close button; everything else is
        // left to the host provider of the window.
        public int get_ProviderOptions() { return ProviderOptions_ServerSideProvider | ProviderOptions_UseComThreading; }
        public object GetPatternProvider(int patternId) { return null; }
        public object GetPropertyValue(int id)
        {
            // A null AccessibleName falls back to the form's Text, but an empty one is returned as
            // it is.
            if (id == UIA_NamePropertyId) return f.AccessibleName ?? f.Text;
            if (id == UIA_ControlTypePropertyId) return UIA_PaneControlTypeId;
            return null;
        }
        public Uia.IRawElementProviderSimple get_HostRawElementProvider()
        {
            // With no window handle there is no HWND to build a host provider from. The host
            // supplies the window's standard properties, which UIA combines with the ones given
            // here.
            if (!f.IsHandleCreated) return null;
            Uia.IRawElementProviderSimple host;
            Uia.UiaHostProviderFromHwnd(f.Handle, out host);
            return host;
        }
        public Uia.IRawElementProviderFragment Navigate(int direction)
        {
            // The button is the only child, so it is both the first and the last child; as the
            // root, the pane reports no parent or siblings.
            return direction == NavigateDirection_FirstChild || direction == NavigateDirection_LastChild ? close : null;
        }
        /// <summary>
        /// A null runtime id and an empty rectangle leave these values to the host window provider.
        /// </summary>
        public int[] GetRuntimeId() { return null; }
        public Uia.UiaRect get_BoundingRectangle() { return new Uia.UiaRect(); }
        public IntPtr GetEmbeddedFragmentRoots() { return IntPtr.Zero; }
        public void SetFocus() { }

        public Uia.IRawElementProviderFragmentRoot get_FragmentRoot() { return this; }

        public Uia.IRawElementProviderFragment ElementProviderFromPoint(double x, double y)
        {
            Uia.UiaRect r = close.get_BoundingRectangle();
            // The test is half-open and uses screen coordinates. For example, with Left 100 and
            // Width 20, x from 100 up to 119.99 hits the button and x = 120 misses.
            return x >= r.Left && x < r.Left + r.Width && y >= r.Top && y < r.Top + r.Height ? close : null;
        }
        public Uia.IRawElementProviderFragment GetFocus() { return null; }

        // The (x) close button: a Button control type with an Invoke pattern that presses the
        // panel's own closer.
        private sealed class CloseButton : Uia.IRawElementProviderSimple, Uia.IRawElementProviderFragment,
            Uia.IInvokeProvider
        {
            private readonly PanelProvider root;
            public CloseButton(PanelProvider root) { this.root = root; }

            public int get_ProviderOptions()
            {
                return ProviderOptions_ServerSideProvider | ProviderOptions_ProviderOwnsSetFocus | ProviderOptions_UseComThreading;
            }
            public object GetPatternProvider(int patternId)
            {
                // The cast makes this return the invoke interface instead of the button object as
                // a whole.
                return patternId == UIA_InvokePatternId ? (Uia.IInvokeProvider)this : null;
            }
            public object GetPropertyValue(int id)
            {
                switch (id)
                {
                    case UIA_NamePropertyId: return "Close";
                    case UIA_ControlTypePropertyId: return UIA_ButtonControlTypeId;
                    case UIA_AutomationIdPropertyId: return "PanelClose";
                    case UIA_HelpTextPropertyId: return "Closes this panel";
                    case UIA_IsControlElementPropertyId: return true;
                    case UIA_IsContentElementPropertyId: return true;
                    // Read on each query, so enabled state follows the window without any
                    // notification.
                    case UIA_IsEnabledPropertyId: return Usable;
                }
                return null;
            }
            public Uia.IRawElementProviderSimple get_HostRawElementProvider() { return null; }
            public Uia.IRawElementProviderFragment Navigate(int direction)
            {
                return direction == NavigateDirection_Parent ? root : null;
            }
            /// <summary>
            /// UiaAppendRuntimeId makes UIA prefix the host window's id; the 1 sets the button
            /// apart, and since there is only one child, a constant is enough.
            /// </summary>
            public int[] GetRuntimeId() { return new[] { UiaAppendRuntimeId, 1 }; }
            public Uia.UiaRect get_BoundingRectangle()
            {
                // A form that is disposed or has no window has no screen position, so an empty
                // rectangle is reported.
                if (root.f.IsDisposed || !root.f.IsHandleCreated) return new Uia.UiaRect();
                // The rectangle from PanelClose.Rect is treated as client coordinates and
                // converted to screen coordinates, which UIA expects.
                Rectangle r = root.f.RectangleToScreen(PanelClose.Rect(root.f));
                return new Uia.UiaRect { Left = r.X, Top = r.Y, Width = r.Width, Height = r.Height };
            }
            public IntPtr GetEmbeddedFragmentRoots() { return IntPtr.Zero; }
            public void SetFocus() { }
            public Uia.IRawElementProviderFragmentRoot get_FragmentRoot() { return root; }

            private bool Usable
            {
                // IsWindowEnabled also reflects a window disabled at the Win32 level, not just a
                // WinForms Enabled flag.
                get { return !root.f.IsDisposed && root.f.IsHandleCreated && Uia.IsWindowEnabled(root.f.Handle); }
            }

            public void Invoke()
            {
                // UIA_E_ELEMENTNOTENABLED is the HRESULT that UIA clients expect for a disabled
                // element. BeginInvoke returns at once, so the client is not blocked while the
                // panel closes.
                if (!Usable) throw new COMException("The panel is disabled", UIA_E_ELEMENTNOTENABLED);
                // UIA may be invoking from a thread that does not own the form: post the press
                // to the UI thread.
                root.f.BeginInvoke(new Action(() => PanelClose.Press(root.f)));
            }
        }
    }
}
