/*
 * Dual COM interface, callable through IDispatch as DispId 1 or through its vtable; unlike
 * IShowAboutDlg, ShowAboutDlg2 passes both handles as 64-bit longs.
 */
using System.Runtime.InteropServices;

namespace BeltaDex
{
    [Guid("D09CB827-1A1F-46E1-BDFE-92BD8D96D8E1")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
    public interface IShowAboutDlgDispatch
    {
        [DispId(1)]
        void ShowAboutDlg2(
          [In] long lParentHwnd,
          [In] long lModuleHandle,
          [In] int lIconID,
          [In] int lUserLicenseRequire,
          [In] int lLocale);
    }
}
