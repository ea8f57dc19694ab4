/*
 * Declares a COM interface reached only through its IUnknown vtable, whose SetAddInfo passes three
 * BSTR strings: add-info text, button and caption.
 */
using System.Runtime.InteropServices;

namespace BeltaDex
{
    [Guid("424ED810-EE03-4BC1-8058-E882B1C6E330")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FNonExtensible)]
    public interface IBeltaDexAddInfo
    {
        void SetAddInfo(
          [In, MarshalAs(UnmanagedType.BStr)] string bstrAddInfo,
          [In, MarshalAs(UnmanagedType.BStr)] string bstrButton,
          [In, MarshalAs(UnmanagedType.BStr)] string bstrCaption);
    }
}
