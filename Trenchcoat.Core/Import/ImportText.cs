using System.Text;

namespace Trenchcoat.Core.Import;

public static class ImportText
{
    /// <summary>
    /// Vendor exports arrive as UTF-16 (Outlook) or unmarked text in whatever code page
    /// the vendor liked. Detect the BOM and, failing that, decode UTF-8 or fall back
    /// to Latin-1 so every file at least loads.
    /// </summary>
    public static string Decode(byte[] bytes)
    {
        // A UTF-16 little-endian BOM is FF FE; those two bytes are dropped so the returned text
        // does not start with U+FEFF.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        }

        // Strict decoding throws on invalid sequences instead of inserting replacement characters,
        // which is what lets the Latin-1 fallback take over.
        var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
        try
        {
            string text = utf8.GetString(bytes);
            // A UTF-8 BOM decodes to U+FEFF and is stripped here; an empty input returns an empty
            // string.
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException)
        {
            // Every byte maps to one Latin-1 character, so this never fails, though non-Latin code
            // pages come out garbled.
            return Encoding.Latin1.GetString(bytes);
        }
    }
}
