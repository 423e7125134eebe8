using System;
using Haruspis.Models;
using Microsoft.UI.Xaml.Media;

namespace Haruspis.ViewModels.PlayerColors;

/// <summary>
/// One player slot of a civ mapping: which skirmish colour (by number) the slot uses.
/// </summary>
public class CivPlayerColorViewModel : ObservableViewModel
{
    private readonly Func<int, Brush> _colorBrushResolver;
    private int _colorIndex;
    private Brush? _colorBrush;

    public CivPlayerColorViewModel(CivPlayerColor player, Func<int, Brush> colorBrushResolver)
    {
        PlayerNumber = player.PlayerNumber;
        _colorIndex = player.ColorIndex;
        _colorBrushResolver = colorBrushResolver;
    }

    public int PlayerNumber { get; }

    /// <summary>
    /// A change drops the brush, which the next read resolves for the new colour.
    /// </summary>
    public int ColorIndex
    {
        get => _colorIndex;
        set
        {
            if (Set(ref _colorIndex, value))
            {
                _colorBrush = null;
                OnPropertyChanged(nameof(ColorBrush));
            }
        }
    }

    /// <summary>
    /// Resolved on first read, so code that never reads it needs no WinRT.
    /// </summary>
    public Brush ColorBrush
    {
        get => _colorBrush ??= _colorBrushResolver(_colorIndex);
        set => Set(ref _colorBrush, value);
    }
}
