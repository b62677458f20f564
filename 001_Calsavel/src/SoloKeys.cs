namespace Calsavel
{
    using System;

    /// <summary>
    /// Alt+F4 as text, for the window that blocks closing with it. Windows turns a recognised Alt+F4 into a close command on its way to the window, ahead of the window's own key handling, so PreviewKeyDown never sees it and such a window must swallow the message itself in its own WndProc, once Alt+F4 means close.
    /// </summary>
    public static class SoloKeys
    {
        /// <summary>
        /// WParam's low word is the virtual key. LParam bit 29 is the context code, set while Alt
        /// is held; the test message sets it with a repeat count of 1 (0x20000001), and without a
        /// handle the message goes to a zero handle.
        /// </summary>
        const int WM_SYSKEYDOWN = 0x0104, VK_F4 = 0x73;

        /// <summary>Is this message Alt+F4, no matter what its keyData says?</summary>
        public static bool IsAltF4(ref System.Windows.Forms.Message m, System.Windows.Forms.Keys keyData)
            => keyData == (System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4)
                || (m.Msg == WM_SYSKEYDOWN && ((long)m.WParam & 0xFFFF) == VK_F4
                    && ((long)m.LParam & 0x20000000) != 0);

        /// <summary>
        /// The Alt+F4 message, for a test to send to such a window's ProcessCmdKey: Control.SendKeys cannot produce the SC_CLOSE command Windows itself sends for a real Alt+F4 — PostMessage is the exact equivalent of the event the input queue carries.
        /// </summary>
        public static System.Windows.Forms.Message AltF4Message(System.Windows.Forms.Control target) =>
            System.Windows.Forms.Message.Create(
                target.IsHandleCreated ? target.Handle : System.IntPtr.Zero,
                WM_SYSKEYDOWN, (System.IntPtr)VK_F4, (System.IntPtr)0x20000001);
    }
}
