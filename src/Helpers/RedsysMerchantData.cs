/*
 * Builds and parses the dot-separated merchant-data strings that carry a store id and order guid,
 * plus a customer guid in the POST form. The Build methods write guids in the 32-digit "N" form
 * without dashes, and Parse reverses them, returning null for any text that fits neither shape.
 */
using System.Globalization;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Parses/creates Ds_Merchant_MerchantData payloads.
///  AVANTE before payment  → AVANTE.&lt;storeId&gt;.&lt;orderGuid&gt;
///  POST after payment     → POST.&lt;storeId&gt;.&lt;customerGuid&gt;.&lt;orderGuid&gt;
/// </summary>
public class RedsysMerchantData
{
    /// <summary>
    /// True only when parsed from the four-part POST form; for AVANTE values CustomerGuid stays
    /// Guid.Empty.
    /// </summary>
    public bool AfterPayment { get; private set; }

    public int StoreId { get; private set; }

    public Guid CustomerGuid { get; private set; }

    public Guid OrderGuid { get; private set; }

    public static string BuildBeforePayment(int storeId, Guid orderGuid)
        => $"AVANTE.{storeId.ToString(CultureInfo.InvariantCulture)}.{orderGuid:N}";

    public static string BuildAfterPayment(int storeId, Guid customerGuid, Guid orderGuid)
        => $"POST.{storeId.ToString(CultureInfo.InvariantCulture)}.{customerGuid:N}.{orderGuid:N}";

    public static RedsysMerchantData Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // The value may arrive URL-encoded.
        try { value = Uri.UnescapeDataString(value); } catch { }

        // Splitting on '.' works because neither the "N" guid form nor the invariant store id text
        // contains a dot.
        var parts = value.Trim()
            .Split('.');

        // NumberStyles.None rejects signs and whitespace, so "-1" or " 5" as the store id give
        // null.
        if (parts.Length < 3 ||
            !int.TryParse(parts[1],
                          NumberStyles.None,
                          CultureInfo.InvariantCulture,
                          out var storeId))
        {
            return null;
        }

        var guidFormat = "N";

        // The prefix match is case-sensitive, so "avante" falls through to null.
        if (parts[0] == "AVANTE" &&
            parts.Length == 3 &&
            Guid.TryParseExact(parts[2], guidFormat, out var orderAvante))
        {
            return new RedsysMerchantData { AfterPayment = false, StoreId = storeId, OrderGuid = orderAvante };
        }

        if (parts[0] == "POST" &&
            parts.Length == 4 &&
            Guid.TryParseExact(parts[2], guidFormat, out var customerGuid) &&
            Guid.TryParseExact(parts[3], guidFormat, out var orderPost))
        {
            return new RedsysMerchantData
            {
                AfterPayment = true, StoreId = storeId, CustomerGuid = customerGuid, OrderGuid = orderPost
            };
        }

        return null;
    }
}
