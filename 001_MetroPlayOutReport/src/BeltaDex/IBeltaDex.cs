/*
 * COM interop declarations for an about-dialog component. Two interfaces show the dialog: one is
 * IUnknown-based and one is dual, with 64-bit handle parameters. Two more set indexed strings and
 * extra info text, and an enum lists the info items. The runtime binds each call to the COM object
 * through the GUIDs and dispatch IDs declared here.
 */
using System;
using System.Runtime.InteropServices;

namespace BeltaDex
{
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible)]
	[Guid("8D578F9B-D703-4377-A3B3-A59CC0991AC7")]
	public interface IShowAboutDlg
	{
		[DispId(0x60010000)]
		void ShowAboutDlg(int lParentHwnd, int lModuleHandle, int lIconID, int lUserLicenseRequire, int lLocale);
	}
	[ComImport]
	[Guid("D09CB827-1A1F-46E1-BDFE-92BD8D96D8E1")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible)]
	public interface IShowAboutDlgDispatch
	{
		/// <summary>
		/// Unlike ShowAboutDlg, the parent window and module handles are passed as long, so they
		/// are not cut down to 32 bits.
		/// </summary>
		[DispId(1)]
		void ShowAboutDlg2(long lParentHwnd, long lModuleHandle, int lIconID, int lUserLicenseRequire, int lLocale);
	}
	[Guid("E3608DE0-A4FC-4B80-B7DE-FF1E84885DA6")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeLibType(TypeLibTypeFlags.FNonExtensible)]
	public interface IBeltaDexSetString
	{
		void SetString(int lIndex, string bstrString);
	}
	[Guid("424ED810-EE03-4BC1-8058-E882B1C6E330")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeLibType(TypeLibTypeFlags.FNonExtensible)]
	public interface IBeltaDexAddInfo
	{
		void SetAddInfo(string bstrAddInfo, string bstrButton, string bstrCaption);
	}
	/// <summary>
	/// Values follow declaration order from 0 to 8, so inserting or reordering a member shifts the
	/// number of every member after it.
	/// </summary>
	public enum eBeltaDexInfoType
	{
		eSLAInfoAboutDlgTitle,
		eSLAInfoProgramName,
		eSLAInfoVersionNum,
		eSLAInfoProgramDescr,
		eSLAInfoCopyrightStr,
		eSLAInfoCopyrightCompany,
		eSLAInfoRegisteredTo,
		eSLAInfoProductsList,
		eSLAInfoSoftwareTitle
	}
}
