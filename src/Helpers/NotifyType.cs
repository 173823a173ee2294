namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Kinds of the messages the connection test gives the admin.
/// </summary>
public static class NotifyType
{
    public const string Success = "Success";

    public const string Error = "Error";
}
