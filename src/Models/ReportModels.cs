namespace Haruspis.Models;

/// <summary>
/// The file hashes of one installed mod and the hash over all of them, or the reason none was made.
/// </summary>
public class ModChecksumReport
{
    public string ModId { get; set; } = string.Empty;
    public string ModName { get; set; } = string.Empty;
    public string? RootPath { get; set; }
    public List<ModFileChecksum> Files { get; set; } = new();
    public string? AggregateHash { get; set; }
    public string? Error { get; set; }
}

public class ModFileChecksum
{
    public string RelativePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? Hash { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// One entry per game mod manifest, each with the folders it lists.
/// </summary>
public class ManifestChecksumReport
{
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<ManifestChecksumEntry> Manifests { get; set; } = new();
}

public class ManifestChecksumEntry
{
    public string ManifestPath { get; set; } = string.Empty;
    public List<ManifestDirectoryChecksum> Directories { get; set; } = new();
    public string? AggregateHash { get; set; }
    public string? Error { get; set; }
}

public class ManifestDirectoryChecksum
{
    public string DirectoryPath { get; set; } = string.Empty;
    public List<ManifestFileChecksum> Files { get; set; } = new();
    public string? Hash { get; set; }
    public string? Error { get; set; }
}

public class ManifestFileChecksum
{
    public string RelativePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? Hash { get; set; }
    public string? Error { get; set; }
}
