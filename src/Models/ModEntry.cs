using System.ComponentModel;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Haruspis.Models;

/// <summary>
/// A mod, or a game's base entry, as the library, the workshop and the installed records hold it.
/// </summary>
public class ModEntry : INotifyPropertyChanged
{
    private bool _isInstalled;
    private double _downloadProgress;
    private Brush? _popularAccentBackgroundBrush;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string HomepageUrl { get; set; } = string.Empty;
    public string BannerUrl { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string PatchFeedUrl { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string InstalledVersion { get; set; } = string.Empty;
    public string InstallPath { get; set; } = string.Empty;
    public string MetadataPath { get; set; } = string.Empty;
    public string Creator { get; set; } = string.Empty;
    public List<string> Flags { get; set; } = new();
    public bool HasUpdate { get; set; }
    public bool IsListed { get; set; } = true;
    public long PlaysTotal { get; set; }
    public DateTimeOffset? LastPlayedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public bool IsPopular { get; set; }
    public long? DownloadSizeBytes { get; set; }

    public bool IsInstalled
    {
        get => _isInstalled;
        set => _isInstalled = value;
    }

    /// <summary>
    /// Download progress from 0 to 100; 0 when no download runs.
    /// </summary>
    public double DownloadProgress => _downloadProgress;

    /// <summary>
    /// The workshop card's button text: the progress while downloading, else Installed, Update or
    /// Download.
    /// </summary>
    public string DownloadButtonText => _downloadProgress > 0 && _downloadProgress < 100
        ? $"{_downloadProgress:0}%"
        : HasUpdate ? "Update" : _isInstalled ? "Installed" : "Download";

    /// <summary>
    /// The library sidebar's update badge.
    /// </summary>
    public string UpdateBadge => HasUpdate ? "Update" : string.Empty;

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Slug : Name;

    public string CreatorDisplay => string.IsNullOrWhiteSpace(Creator) ? string.Empty : "by " + Creator;

    /// <summary>
    /// The sidebar icon: the mod's icon URL, else the game's default icon.
    /// </summary>
    public string IconPath => string.IsNullOrWhiteSpace(IconUrl)
        ? "https://cdn2.steamgriddb.com/icon/2c7b84fa30f0cea96a90729afe2970a0.ico"
        : IconUrl;

    /// <summary>
    /// Created on first use so records built off the UI thread never touch XAML types.
    /// </summary>
    public Brush PopularAccentBackgroundBrush =>
        _popularAccentBackgroundBrush ??= new SolidColorBrush(WithAlpha(GetPopularAccentColor(), 0x33));

    /// <summary>
    /// Gold for the first game's mods, cyan for the second's.
    /// </summary>
    public Color GetPopularAccentColor()
    {
        return Game.Contains('2')
            ? Color.FromArgb(0xFF, 0x3F, 0xC1, 0xFF)
            : Color.FromArgb(0xFF, 0xFF, 0xB3, 0x2E);
    }

    public void SetInstalled(bool installed)
    {
        _isInstalled = installed;
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(DownloadButtonText));
    }

    public void SetDownloadProgress(double percent)
    {
        _downloadProgress = Math.Clamp(percent, 0, 100);
        OnPropertyChanged(nameof(DownloadProgress));
        OnPropertyChanged(nameof(DownloadButtonText));
    }

    public ModEntry Clone()
    {
        var clone = (ModEntry)MemberwiseClone();
        clone.PropertyChanged = null;
        clone._popularAccentBackgroundBrush = null;
        clone.Flags = new List<string>(Flags ?? new List<string>());
        return clone;
    }

    private static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
