/*
 * A WinUI window for editing one mod. It reads and writes through a ManageModViewModel built on
 * the given service, and uses the view model's Mod as the data context. Every edit follows the
 * same path: await a view-model call, then RefreshAndNotifyAsync reloads the mod and raises
 * DataChanged so the window's owner can update. The release form and the feed form each serve for
 * both adding and editing: a nullable id field chooses the update branch and is cleared when the
 * form resets. One CancellationTokenSource covers every call for the window's lifetime, and
 * closing the window cancels and disposes it.
 */
using System.ComponentModel;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Application = Microsoft.UI.Xaml.Application;
using Window = Microsoft.UI.Xaml.Window;

namespace Haruspis.Views;

public sealed partial class ManageModWindow : Window
{
    /// <summary>
    /// Created in the constructor and shared by all handlers; its Mod is null until loading
    /// completes, which is why most handlers return early on null.
    /// </summary>
    private readonly ManageModViewModel _viewModel;
    private readonly ISupabaseService _supabaseService;
    /// <summary>
    /// Passed to every view-model call, so closing the window stops pending work; it is disposed in
    /// the Closed handler, and a token requested after that throws ObjectDisposedException.
    /// </summary>
    private readonly CancellationTokenSource _viewCts = new();
    /// <summary>
    /// Null means the release form adds a new release; EditRelease_Click sets it, and
    /// ClearReleaseForm resets it.
    /// </summary>
    private Guid? _editingReleaseId;
    /// <summary>
    /// Same role as _editingReleaseId, for the feed-entry form.
    /// </summary>
    private Guid? _editingFeedId;
    
    /// <summary>
    /// Raised after a change has been saved and the reload finished, and once more after the mod is
    /// deleted.
    /// </summary>
    public event EventHandler? DataChanged;

    public ManageModWindow(ISupabaseService supabaseService, Guid modId)
    {
        InitializeComponent();

        _supabaseService = supabaseService;
        _viewModel = new ManageModViewModel(_supabaseService);
        Root.DataContext = _viewModel;
        // Subscribed before LoadAsync starts, so the Mod change caused by loading reaches the
        // status combo sync.
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        _ = _viewModel.LoadAsync(modId, allowHidden: true, _viewCts.Token);
        // If Mod has not loaded yet, the SelectionChanged handler returns early, so this selection
        // writes no status.
        StatusCombo.SelectedIndex = 0; // sync combo with default

        NewReleaseDatePicker.Date = DateTimeOffset.Now;
        NewFeedDatePicker.Date = DateTimeOffset.Now;

        Closed += ManageModWindow_Closed;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Status and listing are left out of the DTO; their own handlers save them straight away.
        if (_viewModel.Mod is null) return;

        var dto = new ModUpdateDto
        {
            Name = _viewModel.Mod.Name,
            Summary = _viewModel.Mod.Summary,
            Description = _viewModel.Mod.Description,
            BannerUrl = _viewModel.Mod.BannerUrl,
            IconUrl = _viewModel.Mod.IconUrl,
            HomepageUrl = _viewModel.Mod.HomepageUrl,
            CreatorDisplayName = _viewModel.Mod.CreatorDisplayName,
            GameId = _viewModel.Mod.GameId
        };

        await _viewModel.SaveDetailsAsync(dto, _viewCts.Token);
        await RefreshAndNotifyAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.RefreshAsync(allowHidden: true, _viewCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Window closed; ignore cancellation during refresh.
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The preview window gets the same service and mod id and is not tracked by this window.
        if (_viewModel.Mod is null) return;
        var preview = new PreviewWindow(_supabaseService, _viewModel.Mod.Id);
        preview.Activate();
    }

    private async void ListedToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Mod is null) return;
        // The binding switching the toggle to the mod's own value raises Toggled too.
        if (ListedToggle.IsOn == _viewModel.Mod.IsListed) return;

        // Prompt if unlisting
        if (!ListedToggle.IsOn)
        {
            // Only unlisting asks for confirmation; switching the toggle on saves at once.
            var confirmed = await ConfirmAsync("Unlist mod?", "This mod will be hidden from public listings. Continue?", "Unlist");
            if (!confirmed)
            {
                // revert without triggering prompt again
                ListedToggle.Toggled -= ListedToggle_Toggled;
                // Restores the on position the user moved away from, and nothing is sent to the
                // view model.
                ListedToggle.IsOn = true;
                ListedToggle.Toggled += ListedToggle_Toggled;
                return;
            }
        }

        await _viewModel.ToggleListedAsync(ListedToggle.IsOn, _viewCts.Token);
        await RefreshAndNotifyAsync();
    }

    private async void StatusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.Mod is null) return;
        // Selecting the matching item from ViewModel_PropertyChanged also raises this event; the
        // case-insensitive check below then returns, so syncing the combo never writes the status
        // back.
        if (StatusCombo.SelectedItem is ComboBoxItem item && item.Content is string status)
        {
            if (string.Equals(_viewModel.Mod.Status, status, StringComparison.OrdinalIgnoreCase))
                return;
            await _viewModel.SetStatusAsync(status, _viewCts.Token);
            await RefreshAndNotifyAsync();
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is started without being awaited, because this handler is synchronous.
        _viewModel.RequestDelete();
        _ = ConfirmAndDeleteAsync();
    }

    private async Task ConfirmAndDeleteAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Delete mod",
            Content = "This will permanently delete the mod and its releases/feed entries. Continue?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        await _viewModel.DeleteModAsync(_viewCts.Token);
        // Raised directly rather than through RefreshAndNotifyAsync, since the window closes next
        // and closing cancels the token.
        OnDataChanged();
        Close();
    }
    
    private void EditRelease_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its release in Tag; a sender without one is ignored.
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModRelease release)
        {
            _editingReleaseId = release.Id;
            NewReleaseVersionBox.Text = release.Version;
            NewReleaseDownloadBox.Text = release.DownloadUrl;
            NewReleaseSummaryBox.Text = release.ReleaseSummary;
            NewReleaseChangelogBox.Text = release.ChangelogMarkdown;
            // A DateOnly becomes midnight of that day; when there is no release date, the picker
            // falls back to today.
            if (release.ReleasedOn.HasValue)
                NewReleaseDatePicker.Date = release.ReleasedOn.Value.ToDateTime(TimeOnly.MinValue).Date;
            else
                NewReleaseDatePicker.Date = DateTimeOffset.Now;
            NewReleaseListedToggle.IsOn = release.IsListed;
            // The new label and accent style show the form is editing; ClearReleaseForm restores
            // both.
            NewReleaseActionButton.Content = "Save release";
            NewReleaseActionButton.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        }
    }

    private async void ListRelease_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModRelease release)
        {
            await _viewModel.ToggleReleaseListedAsync(release.Id, true, _viewCts.Token);
            await RefreshAndNotifyAsync();
        }
    }

    private async void UnlistRelease_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModRelease release)
        {
            await _viewModel.ToggleReleaseListedAsync(release.Id, false, _viewCts.Token);
            await RefreshAndNotifyAsync();
        }
    }

    private async void DeleteRelease_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModRelease release)
        {
            var confirmed = await ConfirmAsync("Delete release?", "This release will be removed permanently. Continue?", "Delete");
            if (!confirmed) return;
            await _viewModel.DeleteReleaseAsync(release.Id, _viewCts.Token);
            await RefreshAndNotifyAsync();
        }
    }

    private void EditFeed_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModFeedEntry entry)
        {
            _editingFeedId = entry.Id;
            // OccurredOn is never null, unlike a release date, so there is no fallback to today.
            NewFeedDatePicker.Date = new DateTimeOffset(entry.OccurredOn.ToDateTime(TimeOnly.MinValue));
            NewFeedTagBox.Text = entry.EntryTag;
            NewFeedTitleBox.Text = entry.Title;
            NewFeedSummaryBox.Text = entry.Summary;
            NewFeedHeaderImageBox.Text = entry.HeaderImageUrl;
            NewFeedBodyBox.Text = entry.BodyMarkdown;
            NewFeedListedToggle.IsOn = entry.IsListed;
            NewFeedActionButton.Content = "Save feed entry";
            NewFeedActionButton.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        }
    }

    private async void ListFeed_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModFeedEntry entry)
        {
            await _viewModel.ToggleFeedListedAsync(entry.Id, true, _viewCts.Token);
            await RefreshAndNotifyAsync();
        }
    }

    private async void UnlistFeed_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModFeedEntry entry)
        {
            await _viewModel.ToggleFeedListedAsync(entry.Id, false, _viewCts.Token);
            await RefreshAndNotifyAsync();
        }
    }

    private async void DeleteFeed_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is SupabaseModFeedEntry entry)
        {
            var confirmed = await ConfirmAsync("Delete feed entry?", "This feed entry will be removed permanently. Continue?", "Delete");
            if (!confirmed) return;
            await _viewModel.DeleteFeedEntryAsync(entry.Id, _viewCts.Token);
            await RefreshAndNotifyAsync();
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to Mod being replaced, not to changes inside it. An item whose text differs
        // from the status only in case is selected; if none matches, the selection stays as it is.
        if (e.PropertyName == nameof(ManageModViewModel.Mod) && _viewModel.Mod is not null)
        {
            var status = _viewModel.Mod.Status?.ToLowerInvariant();
            var item = StatusCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Content as string, status, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
                StatusCombo.SelectedItem = item;
        }
    }
    
    private async Task<bool> ConfirmAsync(string title, string content, string primary)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        // Any way of leaving the dialog other than the primary button gives false.
        return result == ContentDialogResult.Primary;
    }

    private async void CreateRelease_Click(object sender, RoutedEventArgs e)
    {
        // Version and URL become empty strings when the box has no text; summary and changelog may
        // stay null.
        var version = NewReleaseVersionBox.Text?.Trim() ?? string.Empty;
        var url = NewReleaseDownloadBox.Text?.Trim() ?? string.Empty;
        // A picker date in year 1, as with DateTimeOffset.MinValue, counts as no date and sends
        // null.
        var releasedOn = NewReleaseDatePicker.Date.Year > 1
            ? DateOnly.FromDateTime(NewReleaseDatePicker.Date.Date)
            : (DateOnly?)null;
        var summary = NewReleaseSummaryBox.Text?.Trim();
        var changelog = NewReleaseChangelogBox.Text?.Trim();
        var listed = NewReleaseListedToggle.IsOn;

        // A non-null editing id means the form holds an existing release, so it is updated instead
        // of added.
        if (_editingReleaseId is { } editId)
        {
            var dto = new ReleaseUpdateDto
            {
                Version = version,
                DownloadUrl = url,
                ReleasedOn = releasedOn,
                ReleaseSummary = summary,
                ChangelogMarkdown = changelog,
                IsListed = listed
            };
            await _viewModel.UpdateReleaseAsync(editId, dto, _viewCts.Token);
            // The update branch clears the form and reloads whatever UpdateReleaseAsync does,
            // since it returns no result to check.
            ClearReleaseForm();
            await RefreshAndNotifyAsync();
        }
        else
        {
            var success = await _viewModel.AddReleaseAsync(version, url, releasedOn, summary, changelog, listed, _viewCts.Token);
            // On failure the form keeps its input, so the user can correct it and try again.
            if (success)
            {
                ClearReleaseForm();
                await RefreshAndNotifyAsync();
            }
        }
    }

    private async void CreateFeedEntry_Click(object sender, RoutedEventArgs e)
    {
        // The picker date is always used here; there is no year-1 check as with releases.
        var occurredOn = DateOnly.FromDateTime(NewFeedDatePicker.Date.Date);
        var tag = NewFeedTagBox.Text?.Trim() ?? string.Empty;
        var title = NewFeedTitleBox.Text?.Trim() ?? string.Empty;
        var summary = NewFeedSummaryBox.Text?.Trim();
        var headerImage = NewFeedHeaderImageBox.Text?.Trim();
        var body = NewFeedBodyBox.Text?.Trim();
        var listed = NewFeedListedToggle.IsOn;

        if (_editingFeedId is { } editId)
        {
            var dto = new FeedEntryUpdateDto
            {
                OccurredOn = occurredOn,
                EntryTag = tag,
                Title = title,
                Summary = summary,
                HeaderImageUrl = headerImage,
                BodyMarkdown = body,
                IsListed = listed
            };
            await _viewModel.UpdateFeedEntryAsync(editId, dto, _viewCts.Token);
            ClearFeedForm();
            await RefreshAndNotifyAsync();
        }
        else
        {
            // Like releases: the form is cleared and reloaded only when the add succeeds.
            var success = await _viewModel.AddFeedEntryAsync(occurredOn, tag, title, summary, headerImage, body, listed, _viewCts.Token);
            if (success)
            {
                ClearFeedForm();
                await RefreshAndNotifyAsync();
            }
        }
    }
    
    /// <summary>
    /// Shared by every handler that changes data, except mod deletion.
    /// </summary>
    private async Task RefreshAndNotifyAsync()
    {
        try
        {
            // Cancellation happens only when the window closes. DataChanged is then skipped,
            // because a refresh that did not finish has nothing new to report. A call that ends
            // after the close finds the token source already disposed.
            await _viewModel.RefreshAsync(allowHidden: true, _viewCts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // Window closed; ignore cancellation during refresh.
            return;
        }
        OnDataChanged();
    }

    private void OnDataChanged() => DataChanged?.Invoke(this, EventArgs.Empty);

    private void ManageModWindow_Closed(object sender, WindowEventArgs args)
    {
        // Cancel runs before Dispose so pending calls see the cancellation; a later
        // RefreshAndNotifyAsync then hits the disposed source, which it catches.
        _viewCts.Cancel();
        _viewCts.Dispose();
    }

    private void ClearReleaseForm()
    {
        NewReleaseVersionBox.Text = string.Empty;
        NewReleaseDownloadBox.Text = string.Empty;
        NewReleaseDatePicker.Date = DateTimeOffset.Now;
        NewReleaseSummaryBox.Text = string.Empty;
        NewReleaseChangelogBox.Text = string.Empty;
        // A new entry starts out listed.
        NewReleaseListedToggle.IsOn = true;
        _editingReleaseId = null;
        NewReleaseActionButton.Content = "Add release";
        // A null style returns the button to its default look, which marks add mode.
        NewReleaseActionButton.Style = null;
    }

    private void ClearFeedForm()
    {
        NewFeedDatePicker.Date = DateTimeOffset.Now;
        NewFeedTagBox.Text = string.Empty;
        NewFeedTitleBox.Text = string.Empty;
        NewFeedSummaryBox.Text = string.Empty;
        NewFeedHeaderImageBox.Text = string.Empty;
        NewFeedBodyBox.Text = string.Empty;
        NewFeedListedToggle.IsOn = true;
        // Feed entries reset the same way as releases: a new entry is listed, the id is cleared
        // and the button shows add mode.
        _editingFeedId = null;
        NewFeedActionButton.Content = "Add feed entry";
        NewFeedActionButton.Style = null;
    }
}
