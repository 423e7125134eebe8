/*
 * Shows the creator page and turns its button clicks into events: Manage and Preview carry the
 * row's mod id, and Create carries a CreateModRequest that has passed the name and game checks.
 * The handler on the other side does the work and sends results back through the Set methods.
 * SetGames must have supplied games before a create click can pass its game check, and SetMods
 * builds the rows whose Tag the Manage and Preview buttons hand back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Haruspis.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis.Views;

/// <summary>
/// A new mod as the create form asks for it.
/// </summary>
public sealed record CreateModRequest(string Name, Guid GameId, string? Summary);

/// <summary>
/// One row of the creator's mod list.
/// </summary>
public sealed record CreatorModRow(Guid Id, string Name, string Status, string Listed, string Version);

/// <summary>
/// The creator page: sign-in, the signed-in user's mods and the create form. The view raises
/// events and MainWindow acts on them.
/// </summary>
public sealed partial class CreatorView : UserControl
{
    /// <summary>
    /// Each event is raised only if something has subscribed; with no handler a click does nothing.
    /// </summary>
    public event EventHandler? SignInRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? RefreshRequested;
    public event EventHandler<CreateModRequest>? CreateModRequested;
    public event EventHandler<Guid>? ManageRequested;
    public event EventHandler<Guid>? PreviewRequested;

    public CreatorView()
    {
        InitializeComponent();
    }

    public void SetStatus(string message) => StatusText.Text = message;

    public void SetDiagnostics(string text) => DiagnosticsText.Text = text;

    /// <summary>
    /// Shows who is signed in; a null name means signed out.
    /// </summary>
    public void SetUser(string? displayName, bool isModerator)
    {
        // Only null counts as signed out; an empty name shows "Signed in as " and the sign-out
        // button.
        UserNameText.Text = displayName is null ? "Not signed in" : "Signed in as " + displayName;
        ModeratorMark.Visibility = isModerator ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.Visibility = displayName is null ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = displayName is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetGames(IEnumerable<SupabaseGame> games)
    {
        // The games are copied into a list, and the first one is picked only when the combo has no
        // selection and holds at least one game.
        NewModGameCombo.ItemsSource = games.ToList();
        if (NewModGameCombo.SelectedIndex < 0 && NewModGameCombo.Items.Count > 0)
        {
            NewModGameCombo.SelectedIndex = 0;
        }
    }

    public void SetMods(IEnumerable<ModEntry>? mods, string? errorMessage = null)
    {
        // Entries whose Id is not a Guid are left out, and null mods give an empty list. Flags
        // ["DRAFT", "Unlisted"] show the status DRAFT, while ["Unlisted"] alone or no flags show
        // PUBLISHED.
        MyModsList.ItemsSource = (mods ?? Enumerable.Empty<ModEntry>())
            .Where(m => Guid.TryParse(m.Id, out _))
            .Select(m => new CreatorModRow(
                Guid.Parse(m.Id),
                m.DisplayName,
                // The mapper flags every status but published, followed by "Unlisted".
                m.Flags.FirstOrDefault(f => !f.Equals("Unlisted", StringComparison.OrdinalIgnoreCase)) ?? "PUBLISHED",
                m.IsListed ? "Listed" : "Unlisted",
                m.Version))
            .ToList();
        MyModsErrorText.Text = errorMessage ?? string.Empty;
        // A whitespace-only message is still put into the text, but the block is hidden.
        MyModsErrorText.Visibility = string.IsNullOrWhiteSpace(errorMessage) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows the outcome of a create request; a created mod clears the form.
    /// </summary>
    public void SetCreateResult(string message, bool created)
    {
        CreateMessageText.Text = message;
        // Only a created mod clears the name and summary; the chosen game stays selected.
        if (created)
        {
            NewModNameBox.Text = string.Empty;
            NewModSummaryBox.Text = string.Empty;
        }
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) => SignInRequested?.Invoke(this, EventArgs.Empty);

    private void SignOut_Click(object sender, RoutedEventArgs e) => SignOutRequested?.Invoke(this, EventArgs.Empty);

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshRequested?.Invoke(this, EventArgs.Empty);

    private void CreateMod_Click(object sender, RoutedEventArgs e)
    {
        var name = NewModNameBox.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            CreateMessageText.Text = "Enter a name for the mod.";
            return;
        }

        // Fails when no games were supplied or none is selected.
        if (NewModGameCombo.SelectedItem is not SupabaseGame game)
        {
            CreateMessageText.Text = "Choose the game the mod is for.";
            return;
        }

        // A summary that trims to empty is sent as null.
        var summary = NewModSummaryBox.Text?.Trim();
        // This text stays until SetCreateResult replaces it, and a second click in the meantime
        // sends a second request.
        CreateMessageText.Text = "Creating...";
        CreateModRequested?.Invoke(this, new CreateModRequest(name, game.Id, string.IsNullOrEmpty(summary) ? null : summary));
    }

    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked element's Tag; a sender without a CreatorModRow tag
        // raises nothing.
        if (sender is FrameworkElement { Tag: CreatorModRow row })
        {
            ManageRequested?.Invoke(this, row.Id);
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: CreatorModRow row })
        {
            PreviewRequested?.Invoke(this, row.Id);
        }
    }
}
