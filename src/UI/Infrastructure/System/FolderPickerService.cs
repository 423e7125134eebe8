using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Haruspis.UI.Infrastructure.System;

/// <summary>
/// Shows the system folder picker owned by a window and returns the chosen path, or null.
/// </summary>
public sealed class FolderPickerService
{
    /// <summary>
    /// The title is shown on the picker's confirm button, as the system picker has no title of its own.
    /// </summary>
    public async Task<string?> PickFolderAsync(Window owner, string? title = null)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        picker.FileTypeFilter.Add("*");
        if (!string.IsNullOrWhiteSpace(title))
        {
            picker.CommitButtonText = title;
        }

        // A desktop app's picker needs the owner window's handle, or it throws.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }
}
