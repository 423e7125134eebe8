/*
 * A moderation panel that lists mod entries and turns user input into requests for its host,
 * without loading any data itself. Typing in the search box is debounced through a dispatcher
 * timer. Enter, the refresh button and filter changes raise a request at once and cancel any
 * pending tick. Each request captures the trimmed search text and the two filter selections in a
 * ModerationFilter. Row buttons raise manage or preview requests with the entry's id parsed as a
 * Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Haruspis.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Haruspis.Views;

public sealed partial class ModerationView : UserControl
{
    private readonly DispatcherQueueTimer _searchDebounceTimer;
    /// <summary>
    /// Stays false while the constructor sets the filters' initial selections, so events fired by
    /// that setup raise no request.
    /// </summary>
    private bool _filtersInitialized;

    public event EventHandler<ModerationFilter>? RefreshRequested;
    public event EventHandler<Guid>? ManageRequested;
    public event EventHandler<Guid>? PreviewRequested;

    public ModerationView()
    {
        InitializeComponent();
        // The timer uses the creating thread's dispatcher queue, so its ticks run on the UI
        // thread.
        _searchDebounceTimer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        _searchDebounceTimer.Interval = TimeSpan.FromMilliseconds(350);
        _searchDebounceTimer.Tick += (_, _) =>
        {
            // Stopping here means one burst of typing gives one request, not a request every 350
            // ms.
            _searchDebounceTimer.Stop();
            RaiseRefreshRequested();
        };
        StatusFilter.SelectedIndex = 0;
        ListedFilter.SelectedIndex = 0;
        _filtersInitialized = true;
    }

    public void SetMods(IEnumerable<ModEntry>? mods)
    {
        // A null source shows an empty list.
        ModsList.ItemsSource = mods?.ToList() ?? new List<ModEntry>();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RaiseRefreshRequested();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_filtersInitialized)
        {
            return;
        }

        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
        {
            return;
        }

        _searchDebounceTimer.Stop();
        RaiseRefreshRequested();
        e.Handled = true;
    }

    private void Filters_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_filtersInitialized)
        {
            return;
        }

        _searchDebounceTimer.Stop();
        RaiseRefreshRequested();
    }

    private void RaiseRefreshRequested()
    {
        var query = SearchBox.Text?.Trim();

        // Index 0, or -1 when nothing is selected, means no status filter.
        string? status = StatusFilter.SelectedIndex switch
        {
            1 => "draft",
            2 => "published",
            3 => "hidden",
            _ => null
        };

        bool? isListed = ListedFilter.SelectedIndex switch
        {
            1 => true,
            2 => false,
            _ => null
        };

        RefreshRequested?.Invoke(this, new ModerationFilter(query, status, isListed));
    }

    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        // An entry whose Id does not parse as a Guid raises nothing.
        if (sender is FrameworkElement { Tag: ModEntry mod } && Guid.TryParse(mod.Id, out var modId))
        {
            ManageRequested?.Invoke(this, modId);
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ModEntry mod } && Guid.TryParse(mod.Id, out var modId))
        {
            PreviewRequested?.Invoke(this, modId);
        }
    }
}
