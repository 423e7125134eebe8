using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Haruspis.ViewModels.PlayerColors;

/// <summary>
/// A player's number and base colour as offered in the civ mapping ComboBoxes.
/// </summary>
public class ColorOption : ObservableViewModel
{
    private Color _color;
    private SolidColorBrush? _brush;

    private ColorOption(int number, Color color)
    {
        Number = number;
        _color = color;
    }

    public int Number { get; }

    /// <summary>
    /// Made on first read only, so code that never reads it needs no WinRT.
    /// </summary>
    public Brush Brush => _brush ??= new SolidColorBrush(_color);

    public static ColorOption From(PlayerColorViewModel color) => new(color.Number, color.ObjectsColor);

    public void Update(PlayerColorViewModel color)
    {
        if (_color == color.ObjectsColor)
        {
            return;
        }

        _color = color.ObjectsColor;
        _brush = null;
        OnPropertyChanged(nameof(Brush));
    }
}
