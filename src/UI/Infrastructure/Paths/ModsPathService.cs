using Haruspis.Services;

namespace Haruspis.UI.Infrastructure.Paths;

/// <summary>
/// The mods folder as the preference pages read and store it.
/// </summary>
public static class ModsPathService
{
    /// <summary>
    /// Trims spaces, the quotes of a pasted "Copy as path" and a trailing separator; blank stays blank.
    /// </summary>
    public static string Normalize(string? path)
    {
        var trimmed = (path ?? string.Empty).Trim().Trim('"').Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        var root = Path.GetPathRoot(trimmed);
        // A drive root such as "C:\" keeps its separator.
        return trimmed.Length > (root?.Length ?? 0)
            ? trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : trimmed;
    }

    public static bool IsExistingDirectory(string? path)
    {
        var normalized = Normalize(path);
        return normalized.Length > 0 && Directory.Exists(normalized);
    }

    /// <summary>
    /// The Microsoft Store edition's LocalState folder, where ModInstallService places Store installs.
    /// </summary>
    public static string GetHaloWars1StoreLocalStatePath() => ModInstallService.StoreLocalState;
}
