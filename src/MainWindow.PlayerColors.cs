using Haruspis.Models;
using Haruspis.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace Haruspis;

/// <summary>
/// MainWindow's part for the player colour editor overlay.
/// </summary>
public sealed partial class MainWindow
{
    private PlayerColorPage? _playerColorPage;
    private bool _playerColorPageVisible;
    /// <summary>
    /// The section ShowPlayerColorOverlay left; closing the editor navigates back to it.
    /// </summary>
    private string _playerColorReturnSection = "library";

    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializePlayerColors()
    {
        _playerColorPage = new PlayerColorPage();
        _playerColorPage.CloseRequested += PlayerColorPage_CloseRequested;
        GetControl<Grid>("PlayerColorOverlay")?.Children.Add(_playerColorPage);
    }

    /// <summary>
    /// Hides the overlay, faded briefly when animated, and returns to the section it was opened
    /// from.
    /// </summary>
    private void HidePlayerColorPage(bool animated)
    {
        // Cleared first: NavigateToSectionAsync hides a visible page itself and would call back.
        _playerColorPageVisible = false;
        var overlay = GetControl<Grid>("PlayerColorOverlay");
        if (overlay != null)
        {
            if (animated)
            {
                var storyboard = new Storyboard();
                var animation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                Storyboard.SetTarget(animation, overlay);
                Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
                storyboard.Children.Add(animation);
                storyboard.Completed += (_, _) =>
                {
                    // The page may have been opened again while fading out. Stop puts the opacity
                    // back to 1 for the next opening.
                    if (!_playerColorPageVisible)
                    {
                        overlay.Visibility = Visibility.Collapsed;
                    }
                    storyboard.Stop();
                };
                storyboard.Begin();
            }
            else
            {
                overlay.Visibility = Visibility.Collapsed;
            }
        }

        _ = NavigateToSectionAsync(_playerColorReturnSection);
    }

    /// <summary>
    /// Player colours exist only in the first game, so the skin button is enabled for its mods
    /// and base game only.
    /// </summary>
    private void UpdatePlayerColorAvailability(ModEntry? mod)
    {
        var skinButton = GetControl<Button>("SkinTeaserButton");
        if (skinButton != null)
        {
            skinButton.IsEnabled = mod != null && IsHaloWars1(mod);
        }
    }
}
