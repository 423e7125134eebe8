/*
 * Pairs a Color with a SolidColorBrush built from it once at construction, and neither can be
 * replaced afterwards.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Haruspis.ViewModels.PlayerColors;

public class PaletteSwatch
{
    public PaletteSwatch(Color color)
    {
        Color = color;
        Brush = new SolidColorBrush(color);
    }

    public Color Color { get; }
    public Brush Brush { get; }
}
