using System.Text;

namespace Haruspis.Services;

/// <summary>
/// The app's own store format for its .hpr, .hpf and .hmd files: the XML text, XOR-masked with a
/// fixed key and written as Base64 behind a format tag.
/// </summary>
public static class ObfuscatedFileStore
{
    private const string FormatTag = "HRSP1:";
    private static readonly byte[] Mask = Encoding.ASCII.GetBytes("haruspis-store");

    /// <summary>
    /// Returns null when the file is missing or is not in the store format.
    /// </summary>
    public static string? LoadXml(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var text = File.ReadAllText(path).Trim();
            if (!text.StartsWith(FormatTag, StringComparison.Ordinal))
            {
                return null;
            }

            var bytes = Convert.FromBase64String(text[FormatTag.Length..]);
            return Encoding.UTF8.GetString(ApplyMask(bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }

    public static void SaveXml(string path, string xml)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var bytes = ApplyMask(Encoding.UTF8.GetBytes(xml));
        File.WriteAllText(path, FormatTag + Convert.ToBase64String(bytes));
    }

    private static byte[] ApplyMask(byte[] bytes)
    {
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] ^= Mask[i % Mask.Length];
        }

        return bytes;
    }
}
