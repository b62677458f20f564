/*
 * Brings UI Automation's native provider interfaces, property, pattern and control ids, and two
 * provider entry points into managed code, so a window can expose its own automation elements. A
 * window answers automation requests through UiaReturnRawElementProvider and gets its host
 * provider through UiaHostProviderFromHwnd. The interface and struct declarations must match the
 * native layouts exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace Calsavel
{
    // UI Automation interop: the COM interface shapes, the constants, and the unmanaged entry points.
    internal static class Uia
    {
        // ProviderOptions bits.
        public const int ServerSideProvider = 0x2;
        /// <summary>
        /// Combine with ServerSideProvider by bitwise OR; both are flag bits in the value
        /// get_ProviderOptions returns.
        /// </summary>
        public const int UseComThreading = 0x20;
        // Property / pattern ids.
        public const int ControlTypeProperty = 30003;
        public const int NameProperty = 30005;
        public const int IsEnabledProperty = 30010;
        public const int AutomationIdProperty = 30011;
        public const int InvokePattern = 10000;
        // ControlType values.
        public const int ButtonControl = 50000;
        /// <summary>
        /// When placed first in the array from GetRuntimeId, UI Automation prefixes the host
        /// window's id, so runtime ids stay unique across windows.
        /// </summary>
        public const int AppendRuntimeId = 3;
        // Navigation directions.
        public const int Parent = 0, FirstChild = 3, LastChild = 4;
        public const int PaneControl = 50033;
        public const int IsControlElementProperty = 30016;
        public const int IsContentElementProperty = 30017;
        public const int HelpTextProperty = 30013;
        public const int RootObjectId = -25;
        public const int ProviderOwnsSetFocus = 0x10;
        /// <summary>
        /// The unchecked cast keeps the HRESULT's bit pattern as a negative int.
        /// </summary>
        public const int ElementNotEnabled = unchecked((int)0x80040200); // UIA_E_ELEMENTNOTENABLED
        /// <summary>
        /// Returns the result a window procedure hands back to an automation request, built from
        /// the provider given.
        /// </summary>
        [DllImport("UIAutomationCore.dll")]
        public static extern IntPtr UiaReturnRawElementProvider(IntPtr hwnd, IntPtr wParam, IntPtr lParam,
            IRawElementProviderSimple provider);
        [DllImport("UIAutomationCore.dll")]
        public static extern int UiaHostProviderFromHwnd(IntPtr hwnd, out IRawElementProviderSimple provider);
        [DllImport("user32.dll")]
        public static extern bool IsWindowEnabled(IntPtr hwnd);

        /// <summary>
        /// Methods follow native vtable order, and properties are declared as get_ methods, because
        /// COM calls go by slot position; reordering or inserting members would call the wrong
        /// native function.
        /// </summary>
        [ComImport, Guid("f7063da8-8359-439c-9297-bbc5299a7d87"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IRawElementProviderFragment
        {
            IRawElementProviderFragment Navigate(int direction);
            /// <summary>
            /// Marshalled from a SAFEARRAY of 32-bit ints.
            /// </summary>
            [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] GetRuntimeId();
            UiaRect get_BoundingRectangle();
            IntPtr GetEmbeddedFragmentRoots();
            void SetFocus();
            IRawElementProviderFragmentRoot get_FragmentRoot();
        }
        [ComImport, Guid("620ce2a5-ab8f-40a9-86cb-de3c75599b58"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IRawElementProviderFragmentRoot
        {
            IRawElementProviderFragment ElementProviderFromPoint(double x, double y);
            IRawElementProviderFragment GetFocus();
        }
        [ComImport, Guid("d6dd68d1-86fd-4332-8666-9abedea2d24c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IRawElementProviderSimple
        {
            int get_ProviderOptions();
            [return: MarshalAs(UnmanagedType.IUnknown)] object GetPatternProvider(int patternId);
            /// <summary>
            /// The value is marshalled as a VARIANT, so the returned managed object is converted by
            /// its type.
            /// </summary>
            [return: MarshalAs(UnmanagedType.Struct)] object GetPropertyValue(int propertyId);
            IRawElementProviderSimple get_HostRawElementProvider();
        }
        [ComImport, Guid("54fcb24b-e18e-47a2-b4d3-eccbe77599a2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IInvokeProvider { void Invoke(); }
        /// <summary>
        /// Sequential layout keeps the four doubles in native order, so the struct can be passed by
        /// value across COM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UiaRect { public double Left, Top, Width, Height; }
    }
}
