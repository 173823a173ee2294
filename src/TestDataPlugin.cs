using System.Text.RegularExpressions;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// Licence status of this installation, read from the serial number setting (XXXXXX). No proof of a
/// registration can be checked here, so a well-formed serial number stays unproven.
/// </summary>
public class TestDataPlugin(RedsysPaymentSettings redsysPaymentSettings, ILocalizationService localizationService)
{
    public virtual Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var serialNumber = redsysPaymentSettings.SerialNumber?.Trim();
        if (string.IsNullOrEmpty(serialNumber))
            return Task.FromResult(LicenseStatus.Unregistered);

        return Task.FromResult(Regex.IsMatch(serialNumber, "^[A-Za-z0-9]{6}$")
            ? LicenseStatus.BadProof
            : LicenseStatus.BadSerialNumber);
    }

    /// <summary>
    /// Empty only for a registered licence.
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();

        return status == LicenseStatus.Registered
            ? string.Empty
            : await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.License." + status);
    }
}
