/*
 * Defines two enums for physical machines, the boot firmware type and the domain role, each member
 * given an explicit integer value.
 */
namespace NimbusCommon.Physical
{
    /***********************************************
     * Represents the bootx type
     **********************************************/
    public enum BootType
    {
        BIOS = 0,
        UEFI = 1,
    } 
    public enum DomainRole
    {
        StandAloneWorkstation = 0,
        MemberWorkstation = 1,
        StandaloneServer = 2,
        MemberServer = 3,
        BDC = 4,
        PDC = 5
    }
}
