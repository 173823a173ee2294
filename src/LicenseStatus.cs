/*
 * License states with explicit values; 2 is unassigned, so a stored 2 matches no named member.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment
{
    public enum LicenseStatus
    {
        Unregistered = 0,
        Registered = 1,
        Expired = 3,
        BadProof = 4,
        BadSerialNumber = 5,
        Development = 6,
        ContactToSupport = 7,
        TrialExpired = 8
    }
}
