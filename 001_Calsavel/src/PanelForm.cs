using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>
    /// A tool window: Alt+F4 runs the close its owner registered in <see cref="PanelClose"/>, if any, and
    /// screen readers find that drawn close control among the window's children.
    /// </summary>
    public class PanelForm : Form
    {
        protected override AccessibleObject CreateAccessibilityInstance() => new PanelAccessible(this);
        /// <summary>
        /// Kept between messages. Answer receives it by reference and may set it.
        /// </summary>
        private PanelProvider uia;                // answers UI Automation before the base window procedure

        internal static readonly bool Mono = Type.GetType("Mono.Runtime") != null;   // also read by PanelNarrow

        // Mono sizes an auto-sized form without the widths its docked children prefer (a table
        // docked at the top comes out 1 px wide): on Mono the widest of them is kept here.
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            if (Mono && AutoSize)
            {
                int docked = 0;
                foreach (Control c in Controls)
                    if (c.Dock != DockStyle.None) docked = Math.Max(docked, c.GetPreferredSize(Size.Empty).Width);
                if (docked > 0) width = Math.Max(width, docked + Padding.Horizontal + (Width - ClientSize.Width));
            }
            base.SetBoundsCore(x, y, width, height, specified);
        }

        protected override void WndProc(ref Message m)
        {
            // A message that Answer takes never reaches the base window procedure.
            if (PanelProvider.Answer(this, ref uia, ref m)) return;
            base.WndProc(ref m);
        }

        // Alt+F4 runs the panel's registered close, if it has one, and otherwise closes the panel;
        // once the handle exists, it runs after the key has been handled.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            void Shut()
            {
                // A deferred call may run after the window is already gone.
                if (IsDisposed) return;
                // A registered close replaces Close, so the owner decides what closing does.
                if (PanelClose.Has(this)) { PanelClose.Press(this); return; }
                Close();
            }
            if (SoloKeys.IsAltF4(ref msg, keyData))
            {
                // BeginInvoke needs a handle, so before there is one, Shut runs at once.
                if (IsHandleCreated) BeginInvoke((Action)Shut); else Shut();
                // True marks the key as processed, so the default Alt+F4 close does not also run.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// The close control a window draws itself: what it does and where it is. The rectangle is a delegate because
    /// the control's place moves.
    /// </summary>
    public static class PanelClose
    {
        /// <summary>
        /// Setting again replaces the entry, which lives only as long as the form does. Rect is
        /// called on every read and gives client coordinates, so it follows the control as it
        /// moves.
        /// </summary>
        public static void Set(Form f, Action close, Func<Rectangle> rect) =>
            map.AddOrUpdate(f, new Entry { Close = close, Rect = rect });

        public static bool Has(Form f) => f != null && map.TryGetValue(f, out _);

        public static void Press(Form f)
        {
            if (f != null && map.TryGetValue(f, out var e)) e.Close();
        }

        public static Rectangle Rect(Form f) => f != null && map.TryGetValue(f, out var e) ? e.Rect() : Rectangle.Empty;

        static readonly ConditionalWeakTable<Form, Entry> map = new ConditionalWeakTable<Form, Entry>();
        sealed class Entry { public Action Close; public Func<Rectangle> Rect; }
    }

    /// <summary>
    /// The window's accessibility object: the role and bounds Form itself would give, and, when the window has a
    /// drawn close control, that control as its last child.
    /// </summary>
    internal sealed class PanelAccessible : Control.ControlAccessibleObject
    {
        private readonly Form f;
        private AccessibleObject plain;                  // Form keeps its own accessibility object private
        private PanelCloseAccessible close;
        public PanelAccessible(Form f) : base(f) { this.f = f; }

        /// <summary>
        /// A null from PlainForm is not cached, so the reflection is tried again on the next read.
        /// </summary>
        private AccessibleObject Plain => plain ??= PlainForm(f);

        // The object Form would answer without this one: ControlType Window, the window's title, its own rectangle.
        public override AccessibleRole Role => Plain?.Role ?? base.Role;
        /// <summary>
        /// Falls back to the base object's answers when the plain object cannot be made.
        /// </summary>
        public override Rectangle Bounds => Plain?.Bounds ?? base.Bounds;

        // With a close control registered, the children are the window's controls and then the close control.
        public override int GetChildCount() =>
            PanelClose.Has(f) ? f.Controls.Count + 1 : base.GetChildCount();
        public override AccessibleObject GetChild(int index)
        {
            if (!PanelClose.Has(f)) return base.GetChild(index);
            if (index >= 0 && index < f.Controls.Count) return f.Controls[index].AccessibilityObject;
            // One object is kept, so a screen reader meets the same close control each time.
            if (index == f.Controls.Count) return close ??= new PanelCloseAccessible(f, this);
            return null;
        }
        // The close control is painted rather than a child control, so a hit on it is found only here.
        public override AccessibleObject HitTest(int x, int y)
        {
            // HitTest receives screen points while the registered rectangle is in client
            // coordinates. Without a handle there is no mapping, so the hit goes to the base.
            if (PanelClose.Has(f) && f.IsHandleCreated &&
                f.RectangleToScreen(PanelClose.Rect(f)).Contains(x, y))
                return GetChild(f.Controls.Count);
            return base.HitTest(x, y);
        }

        /// <summary>The accessibility object Form itself would make, found by reflection; null when it cannot
        /// be made.</summary>
        private static AccessibleObject PlainForm(Form f)
        {
            try
            {
                return typeof(Form).GetNestedType("FormAccessibleObject", BindingFlags.NonPublic) is { } t
                    ? (AccessibleObject)Activator.CreateInstance(t, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { f }, null)
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The close glyph as an accessible control: Close, a button, with a press that runs the same close a click
    /// does. Its bounds are the close control's rectangle on the screen.
    /// </summary>
    internal sealed class PanelCloseAccessible : AccessibleObject
    {
        private readonly Form f;
        private readonly AccessibleObject parent;
        public PanelCloseAccessible(Form f, AccessibleObject parent) { this.f = f; this.parent = parent; }

        /// <summary>
        /// The name is fixed, and a set is ignored.
        /// </summary>
        public override string Name { get => "Close"; set { } }
        public override string Description => "Closes this panel";
        public override string DefaultAction => "Press";
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override AccessibleObject Parent => parent;
        public override AccessibleStates State =>
            f.IsDisposed || !f.Visible ? AccessibleStates.Invisible : AccessibleStates.None;
        /// <summary>
        /// Read on each call, so the bounds follow the control. They are empty without a live
        /// handle.
        /// </summary>
        public override Rectangle Bounds => f.IsHandleCreated && !f.IsDisposed
            ? f.RectangleToScreen(PanelClose.Rect(f)) : Rectangle.Empty;

        public override void DoDefaultAction()
        {
            // There is nothing to close once the window is disposed.
            if (f.IsDisposed) return;
            // Marshaled: a UIA invoke arrives on the provider's thread, and Close belongs to the panel's.
            if (f.IsHandleCreated) f.BeginInvoke((Action)(() => PanelClose.Press(f)));
            else PanelClose.Press(f);
        }
    }
}
