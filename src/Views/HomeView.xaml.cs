/*
 * Turns the home screen's button clicks into actions. Two cards open fixed external links through
 * a shared launcher helper. The preferences button re-raises its click as an event for the hosting
 * view to handle. The privacy button shows a modal dialog with static text. The handlers share no
 * state beyond the two static link fields.
 */
using Haruspis.Models;
using Haruspis.UI.Infrastructure.System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace Haruspis.Views;

public sealed partial class HomeView : UserControl
{
    private static readonly Uri DiscordInviteUri = new("https://discord.gg/exampleinvite");
    private static readonly Uri KoFiUri = new("https://ko-fi.com/examplecreator");

    /// <summary>
    /// Raised with the original sender and event args, so subscribers can see which button was
    /// clicked; nothing happens if no handler is attached.
    /// </summary>
    public event RoutedEventHandler? OpenPreferencesRequested;

    public HomeView()
    {
        this.InitializeComponent();
    }

    private static Task LaunchExternalUriAsync(Uri uri)
    {
        return ExternalUriLauncher.LaunchAsync(uri);
    }

    /// <summary>
    /// Click handlers must return void, so the launch is awaited inside an async void method.
    /// </summary>
    private async void DiscordCardButton_Click(object sender, RoutedEventArgs e)
    {
        await LaunchExternalUriAsync(DiscordInviteUri);
    }

    private async void KoFiCardButton_Click(object sender, RoutedEventArgs e)
    {
        await LaunchExternalUriAsync(KoFiUri);
    }

    private void OpenPreferencesFromHome_Click(object sender, RoutedEventArgs e)
    {
        this.OpenPreferencesRequested?.Invoke(sender, e);
    }

    private async void OpenPrivacyPolicy_Click(object sender, RoutedEventArgs e)
    {
        // XamlRoot comes from this control so the dialog knows where to display; the ScrollViewer
        // caps the width at 560 so the long text wraps.
        ContentDialog privacyDialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Privacy policy",
            Content = new ScrollViewer
            {
                MaxWidth = 560,
                Content = new TextBlock
                {
                    Text = "Haruspis collects anonymous usage data to help improve the app. We record the number of times a mod is clicked or launched to understand feature usage and highlight popular content. No personally identifying information is stored with these counts." + "\n\n" + "If you use Looking To Play, Haruspis sends a Discord webhook message that pings the matchmaking role and includes your selected mod, game mode, team size, and platform (Steam or Microsoft Store)." + "\n\n" + "Authentication uses Discord OAuth. When you sign in, we receive your Discord account ID and basic profile details required to manage your creator profile and mod ownership. We do not store your Discord password. Sign-in is only required for posting mods in the Creator tab.",
                    TextWrapping = TextWrapping.Wrap,
                }
            },
            PrimaryButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary
        };

        // Waits until the dialog closes; the result is ignored because the only button just closes
        // it.
        await privacyDialog.ShowAsync();
    }
}
