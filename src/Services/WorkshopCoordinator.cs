/*
 * Loads three lists of mods and turns each change into an event instead of updating views
 * directly: the public workshop, the signed-in user's own mods and the moderation list. Data comes
 * from ISupabaseService, and SupabaseMappingService maps it to ModEntry. RefreshWorkshopAsync
 * fetches one page of mod cards plus a time-cached games list into _workshopMods and raises
 * WorkshopRefreshed. Unless canceled, it then calls ApplyWorkshopFilter, which reads filter, sort
 * and hide-installed settings from WorkshopViewModel, marks popular entries and raises
 * WorkshopFilterApplied. The own-mods and moderation loads each hold their own cancellation
 * source, so a newer call cancels the one in flight.
 */
using Haruspis.Models;
using Haruspis.ViewModels;
using Haruspis.Views;
using Microsoft.UI.Xaml;
using Serilog;

namespace Haruspis.Services;

public sealed class WorkshopCoordinator
{
    private readonly ISupabaseService _supabaseService;
    private readonly SupabaseOptions _supabaseOptions;
    private readonly SupabaseMappingService _supabaseMappingService;
    private readonly WorkshopViewModel _workshopViewModel;
    /// <summary>
    /// Predicate that ApplyWorkshopFilter uses to drop entries from every filtered result, whatever
    /// the other settings.
    /// </summary>
    private readonly Func<ModEntry, bool> _isBaseWorkshopEntry;
    private readonly List<ModEntry> _workshopMods = new();
    private readonly List<ModEntry> _myMods = new();
    private readonly List<ModEntry> _moderationMods = new();
    /// <summary>
    /// Games list cache and its fetch time, read and written only by GetCachedGamesAsync.
    /// </summary>
    private IReadOnlyList<SupabaseGame>? _cachedGames;
    private DateTimeOffset? _cachedGamesAt;
    private CancellationTokenSource? _myModsLoadCts;
    private CancellationTokenSource? _moderationLoadCts;
    /// <summary>
    /// Remembered so a moderation reload called without a filter repeats the last search.
    /// </summary>
    private ModerationFilter? _lastModerationFilter;
    private readonly TimeSpan _gamesCacheTtl = TimeSpan.FromHours(6);
    /// <summary>
    /// Only page 0 is ever requested, so at most this many mod cards reach the workshop list per
    /// refresh.
    /// </summary>
    private const int WorkshopPageSize = 30;

    private static readonly Serilog.ILogger Logger = Log.ForContext<WorkshopCoordinator>();

    /// <summary>
    /// Every dependency is required, and a null argument throws at once.
    /// </summary>
    public WorkshopCoordinator(
        ISupabaseService supabaseService,
        SupabaseOptions supabaseOptions,
        SupabaseMappingService supabaseMappingService,
        WorkshopViewModel workshopViewModel,
        Func<ModEntry, bool> isBaseWorkshopEntry)
    {
        _supabaseService = supabaseService ?? throw new ArgumentNullException(nameof(supabaseService));
        _supabaseOptions = supabaseOptions ?? throw new ArgumentNullException(nameof(supabaseOptions));
        _supabaseMappingService = supabaseMappingService ?? throw new ArgumentNullException(nameof(supabaseMappingService));
        _workshopViewModel = workshopViewModel ?? throw new ArgumentNullException(nameof(workshopViewModel));
        _isBaseWorkshopEntry = isBaseWorkshopEntry ?? throw new ArgumentNullException(nameof(isBaseWorkshopEntry));
    }

    public event EventHandler<MyModsUpdatedEventArgs>? MyModsUpdated;
    public event EventHandler<ModerationModsUpdatedEventArgs>? ModerationModsUpdated;
    public event EventHandler<WorkshopRefreshResult>? WorkshopRefreshed;
    public event EventHandler<WorkshopFilterResult>? WorkshopFilterApplied;

    /// <summary>
    /// These return the live lists, which later loads clear and refill in place, so a holder of the
    /// reference sees the new contents.
    /// </summary>
    public IReadOnlyList<ModEntry> WorkshopMods => _workshopMods;
    public IReadOnlyList<ModEntry> MyMods => _myMods;
    public IReadOnlyList<ModEntry> ModerationMods => _moderationMods;

    /// <summary>
    /// Each call adds one more Tick handler to the given timer. The callback is awaited inside the
    /// handler, so the timer does not wait for it.
    /// </summary>
    public void InitializeWorkshopTimer(DispatcherTimer timer, Func<Task> refreshCallback)
    {
        if (timer == null) throw new ArgumentNullException(nameof(timer));
        if (refreshCallback == null) throw new ArgumentNullException(nameof(refreshCallback));

        timer.Interval = TimeSpan.FromHours(1);
        timer.Tick += async (_, _) => await refreshCallback();
        timer.Start();
    }

    /// <summary>
    /// Cancels and disposes the pending own-mods load, if any, then nulls the field so the next
    /// load makes a fresh source. It does nothing when no load is running.
    /// </summary>
    public void CancelMyModsLoad()
    {
        _myModsLoadCts?.Cancel();
        _myModsLoadCts?.Dispose();
        _myModsLoadCts = null;
    }

    public void CancelModerationLoad()
    {
        _moderationLoadCts?.Cancel();
        _moderationLoadCts?.Dispose();
        _moderationLoadCts = null;
    }

    /// <summary>
    /// Reports the current sign-in state with the now empty list, without contacting the server.
    /// </summary>
    public void ClearMyMods()
    {
        _myMods.Clear();
        OnMyModsUpdated(_myMods, _supabaseService.IsSignedIn, null);
    }

    /// <summary>
    /// Appends one mapped mod locally, with no server reload, and republishes the whole list.
    /// </summary>
    public void AddMyMod(SupabaseModWithLatestRelease mod)
    {
        _myMods.Add(_supabaseMappingService.MapSupabaseModToEntry(mod));
        OnMyModsUpdated(_myMods, _supabaseService.IsSignedIn, null);
    }

    /// <summary>
    /// When signed out, the list is emptied and reported with isSignedIn false. When signed in, any
    /// earlier load is canceled first so only the newest response fills the list.
    /// </summary>
    public async Task LoadMyModsAsync()
    {
        if (!_supabaseService.IsSignedIn)
        {
            _myMods.Clear();
            OnMyModsUpdated(_myMods, false, null);
            return;
        }

        CancelMyModsLoad();
        _myModsLoadCts = new CancellationTokenSource();

        try
        {
            var mods = await _supabaseService.GetMyModsAsync(_myModsLoadCts.Token);
            _myMods.Clear();
            _myMods.AddRange(mods.Select(_supabaseMappingService.MapSupabaseModToEntry));
            OnMyModsUpdated(_myMods, true, null);
        }
        catch (OperationCanceledException)
        {
            Logger.Information("My mods load canceled");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to load creator mods");
            OnMyModsUpdated(_myMods, true, "Failed to load your mods: " + ex.Message);
        }
    }

    public async Task LoadModerationModsAsync(ModerationFilter? filter = null)
    {
        // Users who are not signed in or not moderators get an empty list and no error.
        if (!_supabaseService.IsSignedIn || !_supabaseService.IsModerator)
        {
            _moderationMods.Clear();
            OnModerationModsUpdated(_moderationMods, null);
            return;
        }

        CancelModerationLoad();
        _moderationLoadCts = new CancellationTokenSource();

        // Example: a call with filter F runs with F and stores it, and a later call with no
        // argument runs with F again. If no filter was ever given, all three criteria go to the
        // service as null.
        var activeFilter = filter ?? _lastModerationFilter;
        _lastModerationFilter = activeFilter;

        try
        {
            var mods = await _supabaseService.GetAllModsForModerationAsync(
                activeFilter?.Search,
                activeFilter?.Status,
                activeFilter?.Listed,
                _moderationLoadCts.Token);

            _moderationMods.Clear();
            _moderationMods.AddRange(mods.Select(_supabaseMappingService.MapSupabaseModToEntry));
            OnModerationModsUpdated(_moderationMods, null);
        }
        catch (OperationCanceledException)
        {
            Logger.Information("Moderation mod load canceled");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to load moderation mods");
            OnModerationModsUpdated(_moderationMods, ex.Message);
        }
    }

    /// <summary>
    /// The token is checked before anything else, so an already canceled call changes nothing and
    /// throws.
    /// </summary>
    public async Task RefreshWorkshopAsync(bool fromStartup = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // When the anon key is missing, the workshop list is cleared and the result is flagged as
        // a configuration issue rather than an error, then the filter still runs so the view
        // empties.
        if (!_supabaseOptions.HasAnonKey)
        {
            _workshopMods.Clear();
            OnWorkshopRefreshed(new WorkshopRefreshResult(
                _workshopMods,
                0,
                0,
                false,
                "Supabase anon key missing. Update appsettings.json or user secrets.",
                fromStartup,
                HasConfigurationIssue: true,
                HasError: false));
            ApplyWorkshopFilter();
            return;
        }

        var modCount = 0;
        var baseGameCount = 0;
        List<ModEntry> list;
        var statusText = "Workshop unavailable";
        var isAvailable = false;
        var hasError = false;

        try
        {
            statusText = "Checking for new mods...";

            Logger.Information("Refreshing workshop (startup: {Startup}) using Supabase", fromStartup);
            await _supabaseService.InitializeAsync(cancellationToken);

            var workshopCards = await _supabaseService.GetWorkshopModCardsAsync(
                null,
                null,
                null,
                null,
                0,
                WorkshopPageSize,
                cancellationToken);
            // One request covers the whole refresh, because only the first page is fetched.
            Logger.Information("Workshop mod cards loaded with a single request. Page: {Page}; Size: {PageSize}", 0, WorkshopPageSize);

            // The games list may be served from the cache, so the games can be up to six hours old
            // while the mod cards are fresh.
            var supabaseGames = await GetCachedGamesAsync(cancellationToken);
            var mods = workshopCards.Select(_supabaseMappingService.MapWorkshopModCardToEntry).ToList();
            var baseGames = supabaseGames.Select(_supabaseMappingService.MapSupabaseGameToEntry).ToList();

            modCount = mods.Count;
            baseGameCount = baseGames.Count;

            // Mods come first, then base games. isAvailable counts both but the status text counts
            // only mods, so 0 mods and 3 games give isAvailable true with "No workshop mods
            // found".
            list = mods.Concat(baseGames).ToList();
            isAvailable = list.Any();
            statusText = modCount > 0
                ? $"Loaded {modCount} mods"
                : "No workshop mods found";

            Logger.Information(
                "Workshop refresh completed. Mods: {Count}; Base games: {BaseCount}; Available: {Available}",
                modCount,
                baseGameCount,
                isAvailable);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns before the list is touched, so the previous workshop list stays
            // and no events are raised.
            Logger.Information("Workshop refresh canceled");
            return;
        }
        catch (Exception ex)
        {
            // Any other failure empties the list and is reported as an error, not as a
            // configuration issue.
            list = new List<ModEntry>();
            isAvailable = false;
            statusText = "Workshop unavailable";
            hasError = true;

            Logger.Error(ex, "Workshop refresh failed");
        }

        // Refilled in place so WorkshopMods keeps pointing at the same list.
        _workshopMods.Clear();
        _workshopMods.AddRange(list);

        OnWorkshopRefreshed(new WorkshopRefreshResult(
            _workshopMods,
            modCount,
            baseGameCount,
            isAvailable,
            statusText,
            fromStartup,
            HasConfigurationIssue: false,
            HasError: hasError));

        ApplyWorkshopFilter();
    }

    /// <summary>
    /// A cached copy is returned only while it is younger than the TTL. At exactly six hours it is
    /// refetched, and a failed fetch throws, leaving the old cache as it was.
    /// </summary>
    private async Task<IReadOnlyList<SupabaseGame>> GetCachedGamesAsync(CancellationToken cancellationToken)
    {
        if (_cachedGames != null
            && _cachedGamesAt.HasValue
            && (DateTimeOffset.UtcNow - _cachedGamesAt.Value) < _gamesCacheTtl)
        {
            return _cachedGames;
        }

        var fetchedGames = await _supabaseService.GetGamesAsync(cancellationToken);
        _cachedGames = fetchedGames;
        _cachedGamesAt = DateTimeOffset.UtcNow;
        return fetchedGames;
    }

    /// <summary>
    /// The filter label is checked for "1" before "2", so a label containing both matches game 1. A
    /// null label or one with neither digit keeps all games. Base entries are always removed after
    /// that.
    /// </summary>
    public void ApplyWorkshopFilter()
    {
        var selectedFilter = _workshopViewModel.SelectedFilter;
        var selectedSort = _workshopViewModel.SelectedSortMode;
        var hideInstalled = _workshopViewModel.HideInstalled;

        IEnumerable<ModEntry> filtered = _workshopMods;
        if (selectedFilter?.Contains("1") == true)
        {
            filtered = _workshopMods.Where(m => IsHaloWars1Game(m.Game));
        }
        else if (selectedFilter?.Contains("2") == true)
        {
            filtered = _workshopMods.Where(m => IsHaloWars2Game(m.Game));
        }

        if (hideInstalled)
        {
            filtered = filtered.Where(m => !m.IsInstalled);
        }

        filtered = filtered.Where(m => !_isBaseWorkshopEntry(m));

        // Popularity is worked out on this filtered list, so highlights follow the current view
        // rather than the whole workshop.
        var filteredList = filtered.ToList();
        ApplyPopularHighlights(filteredList);

        var sorted = ApplySort(filteredList, selectedSort);
        OnWorkshopFilterApplied(new WorkshopFilterResult(
            sorted.ToList(),
            selectedFilter,
            selectedSort,
            hideInstalled));
    }

    /// <summary>
    /// Descending on IsPopular puts highlighted entries first in every mode. A missing size counts
    /// as -1, so it sorts after any known size, even 0. Any mode other than the two names sorts by
    /// game and then name.
    /// </summary>
    private static IEnumerable<ModEntry> ApplySort(IEnumerable<ModEntry> items, string? sortMode)
    {
        var ordered = items.OrderByDescending(m => m.IsPopular);

        return sortMode switch
        {
            "Sort by Name" => ordered.ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase),
            "Sort by Size" => ordered
                .ThenByDescending(m => m.DownloadSizeBytes ?? -1)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase),
            _ => ordered
                .ThenBy(m => m.Game, StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Events are raised on the calling thread, and with no subscribers nothing happens.
    /// </summary>
    private void OnMyModsUpdated(IReadOnlyList<ModEntry> mods, bool isSignedIn, string? errorMessage)
    {
        MyModsUpdated?.Invoke(this, new MyModsUpdatedEventArgs(mods, isSignedIn, errorMessage));
    }

    private void OnModerationModsUpdated(IReadOnlyList<ModEntry> mods, string? errorMessage)
    {
        ModerationModsUpdated?.Invoke(this, new ModerationModsUpdatedEventArgs(mods, errorMessage));
    }

    private void OnWorkshopRefreshed(WorkshopRefreshResult result)
    {
        WorkshopRefreshed?.Invoke(this, result);
    }

    private void OnWorkshopFilterApplied(WorkshopFilterResult result)
    {
        WorkshopFilterApplied?.Invoke(this, result);
    }

    /// <summary>
    /// A game counts here when its name contains "1" or "Definitive". A name holding both digits,
    /// such as "12", matches this check and the "2" check alike.
    /// </summary>
    private static bool IsHaloWars1Game(string? game)
    {
        if (string.IsNullOrWhiteSpace(game))
        {
            return false;
        }
        return game.Contains("1", StringComparison.OrdinalIgnoreCase)
            || game.Contains("Definitive", StringComparison.OrdinalIgnoreCase)
            || game.Contains("Halo Wars: Definitive Edition", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHaloWars2Game(string? game)
    {
        if (string.IsNullOrWhiteSpace(game))
        {
            return false;
        }
        return game.Contains("2", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flags are cleared only on the given items, so entries outside the current view keep whatever
    /// flag they had. The same objects live in _workshopMods, so the flags show there too.
    /// </summary>
    private static void ApplyPopularHighlights(List<ModEntry> items)
    {
        foreach (var item in items)
        {
            item.IsPopular = false;
        }

        // Entries with zero plays are never highlighted.
        const long threshold = 1;

        // The most played game-1 entry wins, and equal counts go to the name first in default
        // string order.
        var hw1Popular = items
            .Where(m => m.PlaysTotal >= threshold && IsHaloWars1Game(m.Game))
            .OrderByDescending(m => m.PlaysTotal)
            .ThenBy(m => m.Name)
            .FirstOrDefault();

        if (hw1Popular != null)
        {
            hw1Popular.IsPopular = true;
        }

        // Chosen on its own, so at most two entries are marked, and an entry matching both games
        // can be picked twice.
        var hw2Popular = items
            .Where(m => m.PlaysTotal >= threshold && IsHaloWars2Game(m.Game))
            .OrderByDescending(m => m.PlaysTotal)
            .ThenBy(m => m.Name)
            .FirstOrDefault();

        if (hw2Popular != null)
        {
            hw2Popular.IsPopular = true;
        }
    }
}
