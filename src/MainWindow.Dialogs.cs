/*
 * Builds and shows the modal dialogs of the main window: choosing a packing level, confirming a
 * mod update, plain and scan-complete messages, a download error with a copy button, patch notes
 * and a checksum report. Every dialog starts from CreateThemedDialog and is filled with text or a
 * small panel of controls built on the spot. Most methods return early without showing anything
 * when the window's Content is not a FrameworkElement; PromptModUpdateAsync and
 * ShowPatchNotesDialogAsync do not check this. Results reach callers as a returned tuple or
 * through the clipboard, and confirming an update calls PerformUpdateAsync.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.WinUI.UI.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Haruspis.Models;
using Haruspis.Services;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;

namespace Haruspis
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the algorithm and description of the chosen level, or null when the dialog is
        /// cancelled or cannot be shown.
        /// </summary>
        private async Task<(string Algorithm, string Description)?> PromptForPackChoiceAsync()
        {
            // Without a FrameworkElement as content, no dialog is shown and the caller gets null,
            // the same result as a cancel.
            if (this.Content is not FrameworkElement)
            {
                return null;
            }

            // The array order matches the ComboBox item order, so SelectedIndex indexes straight
            // into this array.
            PackChoice[] choices =
            {
                new PackChoice("Fast (XPRESS4K)", "XPRESS4K", "Fast packing for frequently used files."),
                new PackChoice("Medium (XPRESS8K)", "XPRESS8K", "Balanced packing speed and size."),
                new PackChoice("Heavy (LZX)", "LZX", "Heavy packing takes a few minutes for large mods.")
            };

            // Starts with the first description because the ComboBox below starts at index 0.
            TextBlock descriptionText = new TextBlock
            {
                Text = choices[0].Description,
                TextWrapping = TextWrapping.Wrap
            };

            ComboBox comboBox = new ComboBox
            {
                ItemsSource = choices.Select(choice => choice.Label).ToList(),
                SelectedIndex = 0,
                MinWidth = 240.0
            };
            // Keeps the description text in step with the current selection while the dialog is
            // open.
            comboBox.SelectionChanged += (_, _) =>
            {
                // SelectedIndex can be -1 when nothing is selected, so the clamp maps -1 to 0 and
                // shows the Fast description instead of throwing.
                int selected = Math.Clamp(comboBox.SelectedIndex, 0, choices.Length - 1);
                descriptionText.Text = choices[selected].Description;
            };

            StackPanel stackPanel = new StackPanel
            {
                Spacing = 12.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Choose a packing level:"
            });
            stackPanel.Children.Add(comboBox);
            stackPanel.Children.Add(descriptionText);

            ContentDialog contentDialog = this.CreateThemedDialog();
            contentDialog.Title = "Select packing level";
            contentDialog.Content = stackPanel;
            contentDialog.PrimaryButtonText = "Pack";
            contentDialog.CloseButtonText = "Cancel";
            contentDialog.DefaultButton = ContentDialogButton.Primary;

            // Any result other than Primary, whether the Cancel button or a dismissal, is treated
            // as a cancel.
            if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return null;
            }

            // Clamped again for the same reason, so an index of -1 falls back to XPRESS4K.
            int index = Math.Clamp(comboBox.SelectedIndex, 0, choices.Length - 1);
            PackChoice choice = choices[index];
            return (choice.Algorithm, choice.Description);
        }

        /// <summary>
        /// The update runs only after the user confirms, and the returned task finishes only after
        /// PerformUpdateAsync has finished.
        /// </summary>
        private async Task PromptModUpdateAsync(ModEntry mod)
        {
            ContentDialog contentDialog = this.CreateThemedDialog();
            contentDialog.Title = "Update available";
            contentDialog.Content = "An update is available for " + mod.Name + ". Do you want to update now?";
            contentDialog.PrimaryButtonText = "Update";
            contentDialog.CloseButtonText = "Cancel";

            if (await contentDialog.ShowAsync() == ContentDialogResult.Primary)
            {
                await this.PerformUpdateAsync(mod);
            }
        }

        private async Task ShowFriendlyDialogAsync(string title, string message)
        {
            if (this.Content is not FrameworkElement)
            {
                return;
            }

            ContentDialog contentDialog = this.CreateThemedDialog();
            contentDialog.Title = title;
            contentDialog.Content = message;
            contentDialog.CloseButtonText = "OK";
            await contentDialog.ShowAsync();
        }

        private async Task ShowScanCompleteDialogAsync(string message)
        {
            if (this.Content is not FrameworkElement)
            {
                return;
            }

            ContentDialog contentDialog = this.CreateThemedDialog();
            contentDialog.Title = "Scan complete";
            contentDialog.Content = message;
            contentDialog.CloseButtonText = "OK";
            await contentDialog.ShowAsync();
        }

        /// <summary>
        /// Shows the error text wrapped at whole words, with a button that copies the full message.
        /// </summary>
        private async Task ShowDownloadErrorDialogAsync(string message)
        {
            if (this.Content is not FrameworkElement)
            {
                return;
            }

            ContentDialog contentDialog = this.CreateThemedDialog();
            contentDialog.Title = "Download failed";

            TextBlock messageText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.WrapWholeWords
            };

            Button copyButton = new Button
            {
                Content = "Copy error",
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The copy button puts the raw message string on the clipboard and leaves the dialog
            // open.
            copyButton.Click += (_, _) =>
            {
                DataPackage dataPackage = new DataPackage();
                dataPackage.SetText(message);
                Clipboard.SetContent(dataPackage);
            };

            StackPanel stackPanel = new StackPanel
            {
                Spacing = 12.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Error details:",
                FontWeight = FontWeights.SemiBold
            });
            stackPanel.Children.Add(messageText);
            stackPanel.Children.Add(copyButton);

            contentDialog.Content = stackPanel;
            contentDialog.CloseButtonText = "OK";
            await contentDialog.ShowAsync();
        }

        /// <summary>
        /// Shows the entry's patch notes in a dialog sized from the current window bounds.
        /// </summary>
        private async Task ShowPatchNotesDialogAsync(ActivityEntry entry)
        {
            ContentDialog contentDialog = this.CreateThemedDialog();
            contentDialog.Title = entry.Title;
            contentDialog.Content = this.BuildPatchNotesContent(entry);
            contentDialog.CloseButtonText = "Close";
            contentDialog.FullSizeDesired = true;
            // Width and height keep a 40-pixel margin inside the window and are capped. For
            // example, a 1600x900 window gives 1560x860, and a 3200-pixel-wide window is capped at
            // 2800.
            double dialogWidth = Math.Min(2800.0, this.Bounds.Width - 40.0);
            double dialogHeight = Math.Min(1000.0, this.Bounds.Height - 40.0);
            // Setting the minimum and maximum to the same value fixes the dialog at that exact
            // size.
            contentDialog.MinWidth = dialogWidth;
            contentDialog.MaxWidth = dialogWidth;
            contentDialog.MinHeight = dialogHeight;
            contentDialog.MaxHeight = dialogHeight;
            contentDialog.HorizontalAlignment = HorizontalAlignment.Center;
            contentDialog.VerticalAlignment = VerticalAlignment.Center;
            await contentDialog.ShowAsync();
        }

        private async Task ShowChecksumReportDialogAsync(ModChecksumReport report)
        {
            if (this.Content is not FrameworkElement)
            {
                return;
            }

            // A report with an error shows the manifest checksum dialog instead, and the hash
            // dialog is skipped.
            if (!string.IsNullOrWhiteSpace(report.Error))
            {
                await this.ShowManifestChecksumDialogAsync(report.Error);
                return;
            }

            // A read-only TextBox lets the user select the hash by hand while preventing edits; a
            // placeholder is shown when no hash exists.
            TextBox textBox = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(report.AggregateHash) ? "No hash generated." : report.AggregateHash,
                IsReadOnly = true,
                FontSize = 16.0,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            StackPanel stackPanel = new StackPanel
            {
                Spacing = 12.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Share this hash with your friends to compare installs:"
            });
            stackPanel.Children.Add(textBox);
            ContentDialog contentDialog = this.CreateThemedDialog();
            contentDialog.Title = "Verify mod files";
            contentDialog.Content = stackPanel;
            contentDialog.PrimaryButtonText = "Copy hash";
            contentDialog.CloseButtonText = "Close";
            contentDialog.DefaultButton = ContentDialogButton.Primary;

            // Copies only when the user pressed Copy hash and a real hash exists, so the
            // placeholder text is never put on the clipboard.
            if (await contentDialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(report.AggregateHash))
            {
                DataPackage dataPackage = new DataPackage();
                dataPackage.SetText(report.AggregateHash);
                Clipboard.SetContent(dataPackage);
            }
        }
    }
}
