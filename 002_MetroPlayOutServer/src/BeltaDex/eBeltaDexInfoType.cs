/*
 * Lists nine info kinds with implicit values 0 to 8, so reordering members changes the numbers
 * they carry.
 */
namespace BeltaDex
{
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
