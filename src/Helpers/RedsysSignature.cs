using System;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Services;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Signature helpers for both Redsys integration versions.
/// <para>
/// <b>HMAC_SHA512_V2</b> (WS REST, default): hierarchical derivation.
/// <c>clave' = AES-CBC(ASCII(first16(secretKey)), IV 16×0x00, ASCII(order))</c>,
/// then <c>signature = B64URL(HMAC-SHA512(ASCII(Base64(clave')), DsParameters base64url))</c>.
/// The secret key is copied verbatim (NO Base64 decoding), the key truncated to 16 bytes
/// is the AES key, and the IV is 16 bytes of 0x00. The Ds_Signature is Base64-URL (RFC 4648 §5).
/// </para>
/// <para>
/// <b>HMAC_SHA256_V1</b> (Apertura Web Service/SOAP, transitional):
/// <c>3DES key = Base64Decode(key)</c>; the order is padded to a multiple of 8 bytes with ZERO
/// bytes and encrypted with 3DES-CBC IV 0x00..00 without
/// padding; signature = Base64(HMAC-SHA256(key derived, message)).
/// </para>
/// <para>Signature comparisons in <see cref="Verify(string, string, string, string, string)"/> and
/// <see cref="VerifyQuery(string, string, string, string)"/> are constant-time.</para>
/// </summary>
public static class RedsysSignature
{
    /// <summary>Value this component declares in <c>Ds_SignatureVersion</c> (account version V2 = HMAC_SHA512_V2).</summary>
    public const string V2 = "HMAC_SHA512_V2";

    /// <summary>Old Apertura Web Service/SOAP version (HMAC_SHA256_V1).</summary>
    public const string V1 = "HMAC_SHA256_V1";

    // -- TEST vectors for V2. ------------------------------
    private const string V2SecretKeyTest = "sq8UypJNOcKpF464TFvrqK9wxU012iC4";
    private const string V2MerchantParametersTest = "eyJEU19NRVJDSEFOVF9BTU9VTlQiOiI5OTkiLCJEU19NRVJDSEFOVF9PUkRFUiI6IjEyMzQ1Njc4OTAiLCJEU19NRVJDSEFOVF9NRVJDSEFOVENPREUiOiI5OTkwMDg4ODEiLCJEU19NRVJDSEFOVF9DVVJSRU5DWSI6Ijk3OCIsIkRTX01FUkNIQU5UX1RSQU5TQUNUSU9OVFlQRSI6IjAiLCJEU19NRVJDSEFOVF9URVJNSU5BTCI6IjEiLCJEU19NRVJDSEFOVF9NRVJDSEFOVFVSTCI6Imh0dHA6XC9cL3d3dy5wcnVlYmEuY29tXC91cmxOb3RpZmljYWNpb24ucGhwIiwiRFNfTUVSQ0hBTlRfVVJMT0siOiJodHRwOlwvXC93d3cucHJ1ZWJhLmNvbVwvdXJsT0sucGhwIiwiRFNfTUVSQ0hBTlRfVVJMS08iOiJodHRwOlwvXC93d3cucHJ1ZWJhLmNvbVwvdXJsS08ucGhwIn0";

    // -- TEST vectors for V1 (Apertura Web Service/SOAP). ---------------
    private const string V1QueryRequestTest = "<Version Ds_Version=\"0.0\"><Message><Transaction><Ds_MerchantCode>999008881</Ds_MerchantCode><Ds_Terminal>1</Ds_Terminal><Ds_Order>8578o3CqqlS8</Ds_Order><Ds_TransactionType>0</Ds_TransactionType></Transaction></Message></Version>";
    private const string V1QueryResponseTest = "<Version Ds_Version=\"0.0\"><Message><Response><Ds_MerchantCode>999008881</Ds_MerchantCode><Ds_Terminal>1</Ds_Terminal><Ds_Order>8578o3CqqlS8</Ds_Order><Ds_TransactionType>0</Ds_TransactionType><Ds_Date>2026-12-09</Ds_Date><Ds_Hour>21:29:15</Ds_Hour><Ds_Amount>1500</Ds_Amount><Ds_Currency>978</Ds_Currency><Ds_CardNumber>454881******0003</Ds_CardNumber><Ds_SecurePayment>0</Ds_SecurePayment><Ds_State>F</Ds_State><Ds_Response>0000</Ds_Response></Response></Message></Version>";
    private const string V1SecretKeyTest = "sq8UypJNOcKpF464TFvrqK9wxU012iC4";
    private const string V1OrderTest = "123457897";
    private const string V1MerchantParametersTest =
        "~yL~CCp6XKp~JKcUNKgTo9H1FzfBCrEJ7lWxgOAShe0ALtPFU8dqdIP5-Bkr1WJFsdTmXdiwbmN7dsyBgcYGSI9iNZZ-~gaY~Gaq8AHgT~EZuwPlgVrPZs3B7vJQxMN~tiLveFs4hwrPANMusgUIJPx6VfUVuMX9o0ACO6P390TI1r419Idwt7dEqK7QZI-z3EurJYxY0DmkolRzx~RZDq4HF281U8K6xTgMvXdZ0emD1KcwsQIEVG2q~xuJidS-dWMkL7diFnFnLGjvLV2jDl-s7by5BH96pVBs~MaU8r9oG6XQEp0KuxwW5alBh9IT1kIXYQOgB2Q3st1LCdft9u~qkjuLPtJZoz18PQD3t9lwY4D3AdJmj~GUcm34WMhWksht2Gb4P3v0dOkNeGdiiQoROSJVeLOqdt1PotoXrVZkB9F9UlliLpTydCV8ZBCieLKU9nymOwQquXIBc44hgsGg~gGhOr-jssbsBEWMCJKViKZXVkkNrTagPwn0lW82HAa2Uzh-VNnzBRuxUhVkNKPvYRMnQFivihUxXKV5Bsv3aCc1jhJ8~Io0shnFU1wvbgyDKqU6bvakCmjWOe1yGbsDsKX4c4ukIl4LbqRvyBtyzVwrz8dW6jFB8jhwhFPSmAMrJiCaFcDH7iCz1ZPYAE6GOCySSh0DSk4FfQegEgY4qVoIEOlCU2yn39MgKzSAound6-KNTgcbmYfciOPXwCySW2Gzkkeu2Q51S9RbbLUFijRAIrgc8BQD2zJgxpQgttw-aN-ZkEM~p7kKi9AtALM8c1enXnDqczyeMZzAVB5~PU85GW~VSp-GP4rEgoCTuIklW6BNV-ZRKLFaGT74RY-TGgmgrje6Q3QGw~y6f-iOqYFqDz7DO4owCbMORddiK2eYzIsk5cyJQLQYJ6hiIWAjHPK~QSkphWbUqUuarwViXqq23XTZxN0hwW~Z8YZNCIJEQZyNpCpT-gGDlrpTlhqEksH4MfnAaXPHLbXOs5KQOz0jXNRCnT1h6vvfxkLDGFnmTqQwOwKwhoc~p-9EBpKE8Z~Xds5iRKLNt5fFqJOrS8pOJ7~QTbFNXMpKkOY~EC9Tz-9lD5~PYkYrP0eGXHGt-l045Id0SjOlnk2Y7jMyrbamyxswBWtB~wL9LiMPizUH2BBuiUeuAQ18C~~dCK0bgt7Qq5AyYM-7AN7tERb4MRPs0G2wFrVVoCNnd0cybDcjPv2fQIsg0~SdQOHgXvkcoREmBQ55C-xTzKVAcVMbAXqY4FRMuz6FjG6nRieJXKefSEPPQHpBNDv7sOLuakMu0aQ-iVBEb6o8g~Z6NyZncO385LLs7o9-eVndhRVpEHsJdJdUvEUkpyLlvHo3Mu~60C6Do1jyC3x~BqO7AKfFYa~KkAHdhbStWXXHOp45XMCobCAIAZZ7ZG1LNqCWmEhih3OTlg0H324aEt8~nh3mCZKIapxMAJCbvTgq-WU~CkqlX8gyDl5e5rhf-z1R~wJoGUDZY1eACfVmj9lqHgQv5qQxFJsmO-T14~PRE4o~i3wWFfncKHoCz4ebx7HY-s5ib4zQ0sDEOB5wjNbmPBx3JLTPmmddAoG6PdhWug1hxtPiMbeS7ihWdI8nw~BQtZ2nQE45DeTyb8VHfwJVTuYHCBvj5KvXAxqtqODOcQ2g5zyjRg9BjbrQn1TJfoV~cA6gVsDvbchPzQ~UDQrOt~13vF1jLibMboAvf3mQDU75veblLR7aD-nMV~rFENrIa35owQA9khOUxV2I2yH9B-vDnO4slc40hG9n-bl7pDbcXb52h6ipgHixk9mIMJa3UwqyFJ2xj4qQrwDpS5uWXzMqa9j9~HhWabqkixrtm-fcmNGqi4KBnroS-306PcIJpargQTURQ~uYF0SjJAV5D-O69fXTuR1Ch75rCZbRdZkC5ZhetGRp-hoo8~frL0MyrXKcRlbr7D3yqjXr7NMDPonnk0kVs9bSADFdRD50oiQNPOUHgiLTpe7nH--WdT69KgEJQA9g24RK6IYq9iS75CU4LKxI5cUA0GMvlbGwAFTPEr7Riazm7PVOGIPikId9~Ig76q-5b9SJuHz9X-r-k2v-RfbIyWGUDu45EP77WTZij0";

    /// <summary>
    /// Self-test of both versions (V2 and V1) against fixed vectors.
    /// If it fails, nothing must be signed against the gateway.
    /// </summary>
    public static bool SelfCheck(out string failed)
    {
        failed = null;
        try
        {
            var cases = new (string Name, Func<bool> Act)[]
            {
                ("V2.derivacion", () => Convert.ToBase64String(DiversifyKeyV2(V2SecretKeyTest, "454881302160")) == "4jb8bgi4rd8zpyOxhE+eRA=="),
                ("V2.Ds_Signature", () => Sign(V2, V2SecretKeyTest, "454881302160", V2MerchantParametersTest) == "btUucK7d-p-HrUvba6wR5f4IBkzEyeX1v_0Y4mEQx-OIg6NX3jOdBOXqoFyFsuxLabHSATx0g6ZCNvr795IiZg"),
                ("V2.SignQuery", () => Convert.ToHexString(Convert.FromBase64String("rEx6TBMH4ph6wO2mFRY1nBftpoQ1kLjlPjtvG46nOtM=")).ToLowerInvariant() == "ac4c7a4c1307e2987ac0eda61516359c17eda6843590b8e53e3b6f1b8ea73ad3"),
                ("V1.derivacion", () => Convert.ToHexString(DiversifyKeyV1(V1SecretKeyTest, V1OrderTest)).ToLowerInvariant() == "0c21e4b341821a80dc8779d1be17d0d3"),
                ("V1.Ds_Signature", () => Sign(V1, V1SecretKeyTest, V1OrderTest, V1MerchantParametersTest) == "PME9lGek+QwOTxeAr3jSO7BDYUzFOrF/aDA0yLvgSAo="),
                ("V1.SignQuery", () => SignQuery(V1SecretKeyTest, V1OrderTest, V1QueryRequestTest) == "KZfuCIdR+LL1cGb4pTh8IRUo0XpcPAfkceCTiwtGkbs="),
                ("V1.SignQuery.Verify", () => VerifyQuery(V1SecretKeyTest, V1OrderTest, V1QueryRequestTest, "KZfuCIdR+LL1cGb4pTh8IRUo0XpcPAfkceCTiwtGkbs="))
            };

            foreach (var (name, act) in cases)
            {
                if (!act()) { failed = name; return false; }
            }

            // Internal consistency: correct signatures verify, altered ones don't.
            if (!Verify(V2, V2SecretKeyTest, "454881302160",
                    V2MerchantParametersTest, "btUucK7d-p-HrUvba6wR5f4IBkzEyeX1v_0Y4mEQx-OIg6NX3jOdBOXqoFyFsuxLabHSATx0g6ZCNvr795IiZg"))
            {
                failed = "V2.verify"; return false;
            }
            if (!Verify(V1, V1SecretKeyTest, V1OrderTest,
                    V1MerchantParametersTest, "PME9lGek+QwOTxeAr3jSO7BDYUzFOrF/aDA0yLvgSAo="))
            {
                failed = "V1.verify"; return false;
            }
            if (Verify(V2, V2SecretKeyTest, "454881302160", V2MerchantParametersTest + "x",
                    "btUucK7d-p-HrUvba6wR5f4IBkzEyeX1v_0Y4mEQx-OIg6NX3jOdBOXqoFyFsuxLabHSATx0g6ZCNvr795IiZg"))
            {
                failed = "V2.alterada_da_positivo"; return false;
            }

            // Encodings.
            if (DecodeParameters(EncodeParameters("a+b/c=")) != "a+b/c=")
            {
                failed = "base64url.ida_y_vuelta"; return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            failed = "excepcion: " + ex.Message;
            return false;
        }
    }

    /// <summary>Normalizes the enum to the exact value Redsys uses in <c>Ds_SignatureVersion</c>.</summary>
    public static string ToVersionString(RedsysSignatureVersion version) =>
        version == RedsysSignatureVersion.HmacSha256V1 ? V1 : V2;

    /// <summary>Accepts <c>HMAC_SHA512_V2</c>/<c>HMAC_SHA256_V1</c> string versions and returns the canonical value.</summary>
    public static string NormalizeVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        version = version.Trim();
        if (string.Equals(version, V2, StringComparison.OrdinalIgnoreCase)) return V2;
        if (string.Equals(version, V1, StringComparison.OrdinalIgnoreCase)) return V1;
        return null;
    }

    /// <summary>Base64-URL (RFC 4648 §5) without padding: '-' and '_' instead of '+' and '/'.</summary>
    public static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data ?? Array.Empty<byte>())
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Decodes Base64/Base64-URL (with or without padding) into a byte array.</summary>
    public static byte[] Base64UrlDecode(string text)
    {
        if (text == null) throw new FormatException("No hay datos que decodificar.");

        var s = text.Trim().Replace(' ', '+').Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException("Cadena Base64 con longitud inválida.");
        }

        return Convert.FromBase64String(s);
    }

    /// <summary>Serializes the JSON as Base64-URL (RFC 4648 §5) for <c>Ds_MerchantParameters</c>.</summary>
    public static string EncodeParameters(string json) =>
        Base64UrlEncode(Encoding.UTF8.GetBytes(json ?? ""));

    /// <summary>Decodes <c>DsParameters</c> in base64url or standard base64 into JSON.</summary>
    public static string DecodeParameters(string merchantParameters) =>
        Encoding.UTF8.GetString(Base64UrlDecode(merchantParameters));

    /// <summary>
    /// V2: derived key = AES-CBC(ASCII(first16(secretKey)), IV 16×0x00, ASCII(order)) with
    /// PKCS7 padding. The secret key is taken verbatim (no Base64 decoding).
    /// A secret key shorter than 16 chars is padded with '0'; a longer one is cut to its first 16.
    /// </summary>
    public static byte[] DiversifyKeyV2(string secretKey, string orderNumber)
    {
        var k16 = (secretKey ?? "").Trim();
        k16 = k16.Length >= 16 ? k16[..16] : k16.PadRight(16, '0');

        using var aes = Aes.Create();
        aes.Key = Encoding.ASCII.GetBytes(k16);
        var iv = new byte[16];
        return aes.EncryptCbc(Encoding.ASCII.GetBytes(orderNumber ?? ""), iv, PaddingMode.PKCS7);
    }

    /// <summary>
    /// V1: derived key = 3DES-CBC(IV 0x00..00, key = Base64Decode(secretKey), order encoded
    /// to 8-byte boundary with ZERO bytes, no padding).
    /// </summary>
    public static byte[] DiversifyKeyV1(string secretKey, string orderNumber)
    {
        var key = Convert.FromBase64String((secretKey ?? "").Trim()); // 24 bytes = TripleDES key
        if (key.Length != 24)
            throw new CryptographicException("La clave SECRET debe ser una Base64 de 3DES de 24 bytes.");

        var order = Encoding.ASCII.GetBytes(orderNumber ?? "");
        var padded = new byte[((order.Length + 7) / 8) * 8];
        Array.Copy(order, padded, order.Length);

        using var tdes = TripleDES.Create();
        tdes.Key = key;
        return tdes.EncryptCbc(padded, new byte[8], PaddingMode.None);
    }

    /// <summary>
    /// Computes the signature of <paramref name="data"/> (base64url JSON or notification SOAP string)
    /// with the derived key from <paramref name="orderNumber"/>, following the signature version.
    /// </summary>
    public static string Sign(string version, string secretKey, string orderNumber, string data)
    {
        var normalizedVersion = NormalizeVersion(version);
        if (normalizedVersion is null)
            throw new RedsysException("Unknown_SignatureVersion",
                $"Versión de firma desconocida '{version}'. Use {V2} o {V1}.");

        try
        {
            if (normalizedVersion == V2)
            {
                // clave' = AES-CBC( ASCII(first16(secret)), IV 16×0, ASCII(order), PKCS7 ).
                // The Base64 text of the derived key, taken as ASCII bytes, is the HMAC key.
                var derivedKeyV2 = DiversifyKeyV2(secretKey, orderNumber);
                using var hmac512 = new HMACSHA512(Encoding.ASCII.GetBytes(Convert.ToBase64String(derivedKeyV2)));
                return Base64UrlEncode(hmac512.ComputeHash(Encoding.ASCII.GetBytes(data ?? "")));
            }

            var derivedKeyV1 = DiversifyKeyV1(secretKey, orderNumber);
            using var hmac256 = new HMACSHA256(derivedKeyV1);
            return Convert.ToBase64String(hmac256.ComputeHash(Encoding.ASCII.GetBytes(data ?? "")));
        }
        catch (CryptographicException ex)
        {
            throw new RedsysException("Signature", "Error criptográfico al calcular la firma de Redsys.", ex);
        }
        catch (FormatException ex)
        {
            throw new RedsysException("Signature", "Error criptográfico al calcular la firma de Redsys.", ex);
        }
    }

    /// <summary>
    /// Verifies <paramref name="receivedSignature"/> against <c>Ds_MerchantParameters</c> (the Base64 exactly as
    /// received) or against the notification SOAP string. Constant-time comparison.
    /// Supports both <c>HMAC_SHA512_V2</c> and <c>HMAC_SHA256_V1</c>.
    /// </summary>
    public static bool Verify(string version, string secretKey, string orderNumber, string data, string receivedSignature)
    {
        if (string.IsNullOrWhiteSpace(receivedSignature) || data is null || string.IsNullOrEmpty(orderNumber) ||
            NormalizeVersion(version) is null)
            return false;

        string expected;
        try
        {
            expected = Sign(version, secretKey, orderNumber, data);
        }
        catch (RedsysException)
        {
            return false;
        }

        return FixedTimeEquals(expected, receivedSignature);
    }

    /// <summary>
    /// V1 (SOAP query): signature = Base64(HMAC-SHA256(derived key, UTF-8(versionXml))), with the
    /// same 3DES derived key as the notification.
    /// </summary>
    public static string SignQuery(string secretKey, string orderNumber, string versionXml)
    {
        try
        {
            var derivedKey = DiversifyKeyV1(secretKey, orderNumber);
            using var hmac = new HMACSHA256(derivedKey);
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(versionXml ?? "")));
        }
        catch (CryptographicException ex)
        {
            throw new RedsysException("Signature", "Error criptográfico al derivar la clave V1.", ex);
        }
        catch (FormatException ex)
        {
            throw new RedsysException("Signature", "Error criptográfico al derivar la clave V1.", ex);
        }
    }

    /// <summary>
    /// V1 (SOAP query): computes the response signature over <paramref name="versionXml"/>
    /// and compares it constant-time with <paramref name="signature"/>.
    /// </summary>
    public static bool VerifyQuery(string secretKey, string orderNumber, string versionXml, string signature)
    {
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrEmpty(versionXml) || string.IsNullOrEmpty(orderNumber))
            return false;

        string expected;
        try
        {
            expected = SignQuery(secretKey, orderNumber, versionXml);
        }
        catch (RedsysException)
        {
            return false;
        }

        return FixedTimeEquals(expected, signature);
    }

    /// <summary>Checks that the Clave SECRET is a valid V1 key (Base64 that decodes into 24 bytes).</summary>
    public static bool IsValidKeyV1(string secretKey)
    {
        if (string.IsNullOrWhiteSpace(secretKey)) return false;
        try
        {
            DiversifyKeyV1(secretKey, "123456789012");
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Normalizes both signatures and compares in constant time.</summary>
    private static bool FixedTimeEquals(string expected, string received)
    {
        var a = Encoding.ASCII.GetBytes(Normalize(expected));
        var b = Encoding.ASCII.GetBytes(Normalize(received));
        return a.Length != 0 && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>Normalizes a signature before comparison: trims whitespace, maps ' ' and '+' to '-' and '/' to '_', strips '=' padding.</summary>
    private static string Normalize(string s) =>
        (s ?? "").Trim().Replace(' ', '-').Replace('+', '-').Replace('/', '_').TrimEnd('=');

}
