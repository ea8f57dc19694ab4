/*
 * Declares an IUnknown-only COM interface whose SetString passes an integer index and a BSTR
 * string to the COM object.
 */
using System.Runtime.InteropServices;

namespace BeltaDex
{
    [Guid("E3608DE0-A4FC-4B80-B7DE-FF1E84885DA6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FNonExtensible)]
    public interface IBeltaDexSetString
    {
        void SetString(
          [In] int lIndex,
          [In, MarshalAs(UnmanagedType.BStr)] string bstrString);
    }
}
