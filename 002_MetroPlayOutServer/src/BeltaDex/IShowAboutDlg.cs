/*
 * Declares a COM interface whose ShowAboutDlg takes parent and module handles, icon id,
 * lUserLicenseRequire and locale, all marshaled as 32-bit ints.
 */
using System.Runtime.InteropServices;

namespace BeltaDex
{
    [Guid("8D578F9B-D703-4377-A3B3-A59CC0991AC7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible)]
    public interface IShowAboutDlg
    {
        [DispId(1610678272)]
        void ShowAboutDlg(
          [In] int lParentHwnd,
          [In] int lModuleHandle,
          [In] int lIconID,
          [In] int lUserLicenseRequire,
          [In] int lLocale);
    }
}
