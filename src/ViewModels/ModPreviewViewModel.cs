using System.Collections.ObjectModel;
using Haruspis.Models;
using Haruspis.Services;
using Serilog;

namespace Haruspis.ViewModels;

/// <summary>
/// The mod preview (PreviewWindow): one mod as the public sees it in the workshop, or as its
/// owner sees it with unlisted releases.
/// </summary>
public sealed class ModPreviewViewModel : ObservableViewModel
{
    private static readonly ILogger Logger = Log.ForContext<ModPreviewViewModel>();
    private readonly ISupabaseService _supabaseService;
    private SupabaseModWithLatestRelease? _mod;
    private string _statusMessage = string.Empty;
    private int _loadVersion;

    public ModPreviewViewModel(ISupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public SupabaseModWithLatestRelease? Mod
    {
        get => _mod;
        private set => Set(ref _mod, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    public ObservableCollection<SupabaseModRelease> Releases { get; } = new();

    public async Task LoadAsync(Guid modId, bool showPublic, CancellationToken token)
    {
        // The window may start a second load before the first ends; only the newest is shown.
        var version = ++_loadVersion;
        try
        {
            var mod = await _supabaseService.GetModAsync(modId, allowHidden: !showPublic, token);
            var releases = mod is null
                ? Array.Empty<SupabaseModRelease>()
                : await _supabaseService.GetModReleasesAsync(modId, includeUnlisted: !showPublic, token);
            if (version != _loadVersion)
            {
                return;
            }

            // The version and download shown are those of the newest release in this view, so the
            // public view offers what the workshop offers.
            var latest = releases
                .OrderByDescending(r => r.ReleasedOn)
                .ThenByDescending(r => r.CreatedAt)
                .FirstOrDefault();
            if (mod is not null)
            {
                mod.LatestVersion = latest?.Version;
                mod.LatestDownloadUrl = latest?.DownloadUrl;
            }

            Mod = mod;
            Replace(Releases, releases);

            StatusMessage = mod is null
                ? showPublic ? "This mod is not public (unlisted or not published)." : "Mod not found."
                : showPublic ? "Public view" : "Owner's view, unlisted releases included";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A load that a newer one replaced reports nothing, as it shows nothing.
            if (version != _loadVersion)
            {
                return;
            }

            Logger.Error(ex, "Failed to load the preview of mod {ModId}", modId);
            StatusMessage = $"Failed to load the mod: {ex.Message}";
        }
    }
}
