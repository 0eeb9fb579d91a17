/*
 * The hashing helpers return the uppercase hexadecimal digest of a string's UTF-8 bytes. The token
 * decoder turns a Base64 token back into text with AES, using the exchange key's UTF-8 bytes as
 * the key. The self-test compares one SHA3-512 digest against a fixed value.
 */
using System.Security.Cryptography;
using System.Text;

namespace LELTAR.NAV;

/// <summary>A NAV Online Számla v3 kötelező kriptográfiai csomópontjai.</summary>
public static class NavKriptografia
{
    public static string Sha512Hex(string text) =>
        Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(text)));

    public static string Sha3_512Hex(string text) =>
        Convert.ToHexString(SHA3_512.HashData(Encoding.UTF8.GetBytes(text)));

    public static string DecodeExchangeToken(string encodedToken, string exchangeKey)
    {
        var encrypted = Convert.FromBase64String(encodedToken);
        using var aes = Aes.Create();
        // The trimmed key's UTF-8 byte count must be a valid AES key size (16, 24 or 32);
        // otherwise setting Key throws.
        aes.Key = Encoding.UTF8.GetBytes(exchangeKey.Trim());
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        var clear = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
        return Encoding.UTF8.GetString(clear);
    }

    /// <summary>Hivatalos protokoll-példa a SHA3-512 ellenőrzéséhez.</summary>
    public static void CryptoSelfTest()
    {
        const string input = "CREATEQWJjZDEyMzQ=";
        const string expected =
            "4317798460962869BC67F07C48EA7E4A3AFA301513CEB87B8EB94ECF92BC220A89C480F87F0860E8" +
            "5E29A3B6C0463D4F29712C5AD48104A6486CE839DC2F24CB";
        // An ordinal comparison works here because Convert.ToHexString emits uppercase, matching
        // the expected text.
        if (!string.Equals(Sha3_512Hex(input), expected, StringComparison.Ordinal))
            throw new InvalidOperationException("A SHA3-512 manageInvoice rész-aláírás önellenőrzése sikertelen.");
    }
}
