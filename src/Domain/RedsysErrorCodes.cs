namespace MelveVo.Plugin.Payments.RedsysPayment.Domain;

/// <summary>
/// Redsys error codes that get their own message for the admin.
/// </summary>
public static class RedsysErrorCodes
{
    public const string SignatureInvalid = RedsysDefaults.ErrorSignature;

    public const string EcommerceDisabled = RedsysDefaults.ErrorWrongFunction;
}
