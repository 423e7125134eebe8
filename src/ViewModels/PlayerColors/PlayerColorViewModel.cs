using System;
using Haruspis.Models;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Haruspis.ViewModels.PlayerColors;

/// <summary>
/// One skirmish player's five colours. The base colour is Objects (also used for Minimap and Ui);
/// Selection is the base scaled by HighlightFactor and Corpse the base darkened by ShadowFactor.
/// </summary>
public class PlayerColorViewModel : ObservableViewModel
{
    public const double MinFactor = 0;
    public const double MaxFactor = 2;

    private Color _objectsColor;
    private Color _selectionColor;
    private Color _minimapColor;
    private Color _uiColor;
    private Color _corpseColor;
    // Brushes are made on first read only, so code that never reads one needs no WinRT.
    private SolidColorBrush? _objectsBrush;
    private SolidColorBrush? _selectionBrush;
    private SolidColorBrush? _corpseBrush;

    public PlayerColorViewModel(PlayerColorEntry entry)
    {
        Number = entry.Number;
        ResetTo(entry);
    }

    public int Number { get; }
    public double HighlightFactor { get; private set; } = 1;
    public double ShadowFactor { get; private set; } = 1;

    public Color ObjectsColor
    {
        get => _objectsColor;
        set { if (Set(ref _objectsColor, value, nameof(ObjectsColor))) { _objectsBrush = null; OnPropertyChanged(nameof(ObjectsBrush)); } }
    }

    public Color SelectionColor
    {
        get => _selectionColor;
        set { if (Set(ref _selectionColor, value, nameof(SelectionColor))) { _selectionBrush = null; OnPropertyChanged(nameof(SelectionBrush)); } }
    }

    public Color MinimapColor
    {
        get => _minimapColor;
        set => Set(ref _minimapColor, value, nameof(MinimapColor));
    }

    public Color UiColor
    {
        get => _uiColor;
        set => Set(ref _uiColor, value, nameof(UiColor));
    }

    public Color CorpseColor
    {
        get => _corpseColor;
        set { if (Set(ref _corpseColor, value, nameof(CorpseColor))) { _corpseBrush = null; OnPropertyChanged(nameof(CorpseBrush)); } }
    }

    public Brush ObjectsBrush => _objectsBrush ??= new SolidColorBrush(ObjectsColor);
    public Brush SelectionBrush => _selectionBrush ??= new SolidColorBrush(SelectionColor);
    public Brush CorpseBrush => _corpseBrush ??= new SolidColorBrush(CorpseColor);

    /// <summary>
    /// Sets the base colour, opaque, to Objects, Minimap and Ui; the shades follow on ApplyShades.
    /// </summary>
    public void SetBaseColor(Color color)
    {
        var opaque = Color.FromArgb(255, color.R, color.G, color.B);
        ObjectsColor = opaque;
        MinimapColor = opaque;
        UiColor = opaque;
    }

    /// <summary>
    /// Both factors are clamped to 0..2. Selection is the base times the highlight factor (each
    /// channel capped at 255); Corpse is the base times 1 - shadow / 2, so 0 keeps the base, 1
    /// halves it and 2 is black.
    /// </summary>
    public void ApplyShades(double highlight, double shadow)
    {
        HighlightFactor = Math.Clamp(highlight, MinFactor, MaxFactor);
        ShadowFactor = Math.Clamp(shadow, MinFactor, MaxFactor);
        SelectionColor = Scale(ObjectsColor, HighlightFactor);
        CorpseColor = Scale(ObjectsColor, 1 - ShadowFactor / 2);
    }

    /// <summary>
    /// Takes the entry's colours and derives the factors from them, so the sliders show the
    /// loaded shades.
    /// </summary>
    public void ResetTo(PlayerColorEntry entry)
    {
        ObjectsColor = entry.Objects;
        SelectionColor = entry.Selection;
        MinimapColor = entry.Minimap;
        UiColor = entry.Ui;
        CorpseColor = entry.Corpse;
        var baseSum = Sum(entry.Objects);
        HighlightFactor = baseSum == 0 ? 1 : Math.Clamp(Sum(entry.Selection) / baseSum, MinFactor, MaxFactor);
        ShadowFactor = baseSum == 0 ? 1 : Math.Clamp(2 * (1 - Sum(entry.Corpse) / baseSum), MinFactor, MaxFactor);
    }

    public PlayerColorEntry ToEntry() => new()
    {
        Number = Number,
        Objects = ObjectsColor,
        Selection = SelectionColor,
        Minimap = MinimapColor,
        Ui = UiColor,
        Corpse = CorpseColor
    };

    private static double Sum(Color color) => color.R + color.G + color.B;

    private static Color Scale(Color color, double factor)
    {
        static byte Channel(byte value, double factor) => (byte)Math.Clamp(Math.Round(value * factor), 0, 255);
        return Color.FromArgb(255, Channel(color.R, factor), Channel(color.G, factor), Channel(color.B, factor));
    }
}
