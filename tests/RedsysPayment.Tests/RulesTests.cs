/*
 * Pins down the payment rules through table-driven xUnit tests, each calling one helper directly
 * with no shared state or setup. Result codes, connection-test codes, signatures, minor-unit
 * amounts, language codes, merchant data and cart fingerprints are checked against fixed expected
 * values. Each test builds its input, runs the helper and compares the output, so a failing case
 * shows which rule changed.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;

namespace RedsysPayment.Tests;

/// <summary>
/// The rules the payments rest on: results, signatures, amounts, languages, merchant data and cart fingerprints.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// The cases show that the transaction type must equal the expected type, or the result is
    /// Unknown even for 0000. Query results also depend on State: F gives Paid, while P or no state
    /// gives Pending whatever the response code.
    /// </summary>
    [Theory]
    [InlineData(RedsysResultSource.Notification, "0", "0", null, "0000", RedsysPaymentState.Paid)]
    [InlineData(RedsysResultSource.Notification, "1", "1", null, "0099", RedsysPaymentState.Authorized)]
    [InlineData(RedsysResultSource.Notification, "0", "0", null, "0190", RedsysPaymentState.Failed)]
    [InlineData(RedsysResultSource.Return, "0", "0", null, "9915", RedsysPaymentState.Canceled)]
    [InlineData(RedsysResultSource.Notification, "0", "0", null, "9999", RedsysPaymentState.Pending)]
    [InlineData(RedsysResultSource.Notification, "3", "0", null, "0000", RedsysPaymentState.Unknown)]
    [InlineData(RedsysResultSource.Query, "0", "0", "P", "0000", RedsysPaymentState.Pending)]
    [InlineData(RedsysResultSource.Query, "0", "0", "F", "0000", RedsysPaymentState.Paid)]
    [InlineData(RedsysResultSource.Query, "0", "0", null, "0000", RedsysPaymentState.Pending)]
    public void ResultStateFollowsResponseTypeAndQueryState(RedsysResultSource source, string type, string expectedType, string? state, string response, RedsysPaymentState expected)
    {
        // SetResponse takes the raw code rather than an initialiser, so Resolve sees the response
        // only through it.
        var result = new RedsysResult { Source = source, TransactionType = type, State = state };
        result.SetResponse(response);

        Assert.Equal(expected, RedsysResponseCodes.Resolve(result, expectedType));
        // A result carrying ErrorCode resolves to Unknown no matter which type is expected.
        Assert.Equal(RedsysPaymentState.Unknown, RedsysResponseCodes.Resolve(new RedsysResult { ErrorCode = "XML0024" }, expectedType));
    }

    /// <summary>
    /// The lower-case sis0042 case shows that classification ignores letter case.
    /// </summary>
    [Theory]
    [InlineData("SIS0015", RedsysTestOutcome.Success)]
    [InlineData("sis0042", RedsysTestOutcome.SignatureError)]
    [InlineData("SIS0026", RedsysTestOutcome.MerchantError)]
    [InlineData("SIS0057", RedsysTestOutcome.Unexpected)]
    public void ConnectionTestCodesAreClassified(string code, RedsysTestOutcome expected) =>
        Assert.Equal(expected, RedsysResponseCodes.ClassifyTestCode(code));

    /// <summary>
    /// Both signature versions run with the same key, so every tamper check holds for each of them.
    /// </summary>
    [Theory]
    [InlineData(RedsysSignature.V2, "sq8UypJNOcKpF464TFvrqK9wxU012iC4")]
    [InlineData(RedsysSignature.V1, "sq8UypJNOcKpF464TFvrqK9wxU012iC4")]
    public void SignatureVerifiesOnlyTheSignedDataOrderAndKey(string version, string key)
    {
        // The out message from SelfCheck becomes the assertion text, so a broken built-in check
        // reports why it failed.
        Assert.True(RedsysSignature.SelfCheck(out var failed), failed);
        var data = RedsysSignature.EncodeParameters("{\"Ds_Order\":\"1234abcdEFGH\",\"Ds_Amount\":\"3250\"}");
        var signature = RedsysSignature.Sign(version, key, "1234abcdEFGH", data);

        Assert.True(RedsysSignature.Verify(version, key, "1234abcdEFGH", data, signature));
        // Changing one order character, appending to the data, altering the key or passing an
        // unknown version name must each make Verify return false.
        Assert.False(RedsysSignature.Verify(version, key, "1234abcdEFGI", data, signature));
        Assert.False(RedsysSignature.Verify(version, key, "1234abcdEFGH", data + "x", signature));
        Assert.False(RedsysSignature.Verify(version, "Bq8UypJNOcKpF464TFvrqK9wxU012iC4", "1234abcdEFGH", data, signature));
        Assert.False(RedsysSignature.Verify("HMAC_SHA1", key, "1234abcdEFGH", data, signature));
    }

    /// <summary>
    /// The expected values show rounding to each currency's decimals, with half going up. For
    /// example, 12.345 EUR is 1234.5 cents, which becomes 1235, and 1.2345 KWD is 1234.5
    /// thousandths, which also becomes 1235.
    /// </summary>
    [Theory]
    [InlineData("EUR", "12.345", 1235)]
    [InlineData("JPY", "1500.5", 1501)]
    [InlineData("KWD", "1.2345", 1235)]
    public void AmountsGoToMinorUnitsOfTheirCurrency(string currency, string amount, long expected) =>
        Assert.Equal(expected, RedsysCurrencyHelper.ToMinor(decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture), currency));

    /// <summary>
    /// The en_US case shows that an underscore is accepted as the culture separator.
    /// </summary>
    [Theory]
    [InlineData("it-IT", "007")]
    [InlineData("ca-ES", "003")]
    [InlineData("bg-BG", "100")]
    [InlineData("no-NO", "578")]
    [InlineData("nl-NL", "006")]
    [InlineData("en_US", "002")]
    [InlineData("de-DE", "001")]
    public void LanguageCulturesMapToRedsysLanguageCodes(string culture, string expected) =>
        Assert.Equal(expected, RedsysLanguageHelper.Map(culture));

    [Fact]
    public void MerchantDataNamesTheOrderOrTheCheckoutItCameFrom()
    {
        var order = Guid.NewGuid();
        var customer = Guid.NewGuid();

        var before = RedsysMerchantData.Parse(RedsysMerchantData.BuildBeforePayment(3, order));
        // The after-payment text is URL-escaped before Parse, so Parse must unescape its input.
        var after = RedsysMerchantData.Parse(Uri.EscapeDataString(RedsysMerchantData.BuildAfterPayment(3, customer, order)));

        Assert.Equal((false, 3, order), (before.AfterPayment, before.StoreId, before.OrderGuid));
        Assert.Equal((true, customer, order), (after.AfterPayment, after.CustomerGuid, after.OrderGuid));
        // A prefix Parse does not recognise makes it return null rather than a partial result.
        Assert.Null(RedsysMerchantData.Parse($"POST.3.{order:N}"));
    }

    [Fact]
    public void CartFingerprintIgnoresLineOrderButNotWhatIsCharged()
    {
        // Only the first two item fields differ, so any change in the fingerprint comes from those
        // values.
        var mug = new RedsysCartFingerprint.Item(1, null, 1, 0, null, null);
        var shirt = new RedsysCartFingerprint.Item(2, null, 2, 0, null, null);
        string Compute(IEnumerable<RedsysCartFingerprint.Item> items, decimal total, string currency) =>
            RedsysCartFingerprint.Compute(items, null, null, null, 1, null, null, false, total, currency);

        var fingerprint = Compute([mug, shirt], 52.5m, "EUR");

        // Reordering lines and lower-casing the currency keep the fingerprint the same. Changing
        // the total by one cent, changing the currency or dropping a line all change it.
        Assert.Equal(fingerprint, Compute([shirt, mug], 52.5m, "eur"));
        Assert.NotEqual(fingerprint, Compute([shirt, mug], 52.6m, "EUR"));
        Assert.NotEqual(fingerprint, Compute([shirt, mug], 52.5m, "USD"));
        Assert.NotEqual(fingerprint, Compute([mug], 52.5m, "EUR"));
    }
}
