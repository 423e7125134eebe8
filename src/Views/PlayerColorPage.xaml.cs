/*
 * Edits one mod's skirmish player colors and its civ-to-color mappings, and writes every change
 * back through the player color service. SetContext stores the mod and service, and loading runs
 * once both the page and that context exist: the service result becomes one view model per color,
 * a reset snapshot per color number, color options for the civ combo boxes, and civ mapping view
 * models. Sliders, palette swatches, the color picker, apply-to-all and reset change the selected
 * view model, refresh the previews, and auto-save the whole set. Three flags keep control updates
 * made in code from being taken as user edits or triggering saves. A composition mask tints a
 * sprite image with the selected color.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.ViewModels.PlayerColors;

namespace Haruspis.Views;

public sealed partial class PlayerColorPage : UserControl
{
    /// <summary>
    /// Raised by the Close button; the host hides the page.
    /// </summary>
    public event EventHandler? CloseRequested;

    // Both are set by SetContext before any load.
    private ModEntry _mod = null!;
    /// <summary>
    /// Passed to the service on every save; this page never opens or writes the colors file
    /// itself.
    /// </summary>
    private PlayerColorService _playerColorService = null!;
    /// <summary>
    /// One view model per skirmish color, in ascending Number order; this is the set written on
    /// every save.
    /// </summary>
    private readonly ObservableCollection<PlayerColorViewModel> _colors = new();
    private readonly ObservableCollection<CivMappingViewModel> _civMappings = new();
    /// <summary>
    /// Exposed publicly because each civ ComboBox binds to it through RootGrid.DataContext, which
    /// the constructor sets to this page.
    /// </summary>
    public ObservableCollection<ColorOption> ColorOptions => _colorOptions;
    /// <summary>
    /// Rebuilt from _colors on load and updated in place when a color changes, so civ brushes and
    /// combo boxes follow edits.
    /// </summary>
    private readonly ObservableCollection<ColorOption> _colorOptions = new();
    private readonly ObservableCollection<PaletteSwatch> _palette = new();
    /// <summary>
    /// Reset snapshots keyed by color Number, taken at load and after a manual Save but not after
    /// auto-saves; if two entries share a Number, the later one in Number order wins.
    /// </summary>
    private readonly Dictionary<int, PlayerColorEntry> _originalColors = new();

    /// <summary>
    /// Null until the first load; Save and AutoSave check for this before writing.
    /// </summary>
    private PlayerColorLoadResult? _loaded;
    private PlayerColorViewModel? _selectedColor;
    /// <summary>
    /// Set while UpdatePreviews moves the sliders to the selected color's factors, so their
    /// ValueChanged handlers do not reapply shades or save.
    /// </summary>
    private bool _suppressSliderUpdates;
    private bool _suppressColorPickerUpdates;
    /// <summary>
    /// True during LoadData so selection changes and property events raised while filling lists
    /// never auto-save.
    /// </summary>
    private bool _loadingData;
    /// <summary>
    /// These stay null when SpartanMaskHost is absent, and UpdateSpartanMaskColor then does
    /// nothing.
    /// </summary>
    private SpriteVisual? _maskVisual;
    private CompositionColorBrush? _maskColorBrush;
    private CompositionMaskBrush? _maskBrush;
    /// <summary>
    /// Fully transparent, used as the fallback civ brush and as the mask tint when no color is
    /// selected.
    /// </summary>
    private static readonly Windows.UI.Color TransparentColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);

    public PlayerColorPage()
    {
        InitializeComponent();
        // Bindings inside RootGrid, such as the civ combo boxes, reach ColorOptions through this
        // DataContext.
        RootGrid.DataContext = this;
        BuildPalette();
        // Must follow InitializeComponent because it reads the named SpartanMaskHost element.
        InitializeSpartanMask();
        // Data loads in SetContext, or on Loaded when SetContext comes first, so the named
        // controls are laid out before their items and selection are set.
        if (Content is FrameworkElement content)
        {
            content.Loaded += OnLoaded;
        }
    }

    /// <summary>
    /// Points the page at a mod and loads its colors; called each time the page is shown.
    /// </summary>
    public void SetContext(ModEntry mod, PlayerColorService playerColorService)
    {
        _mod = mod;
        _playerColorService = playerColorService;
        // Loaded has already fired for a page shown before, so the load is run directly; otherwise
        // the Loaded handler runs it later.
        if (IsLoaded)
        {
            OnLoaded(this, new RoutedEventArgs());
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire before SetContext; the load then waits for SetContext.
        if (_mod is null)
        {
            return;
        }

        HeaderTitle.Text = $"Player colors for {_mod.DisplayName}";
        LoadData();
    }

    private void LoadData()
    {
        _loadingData = true;
        _loaded = _playerColorService.Load(_mod);
        // An empty path means there is no file to edit; saves are then refused with a status
        // message.
        StatusLabel.Text = string.IsNullOrWhiteSpace(_loaded.PlayerColorsPath)
            ? "Player colors file missing; install the mod to edit colors."
            : _loaded.CreatedDefaultFile
                ? "Created default playercolors.xml"
                : "Loaded";

        _colors.Clear();
        _originalColors.Clear();
        // Each view model is subscribed so any later change to its colors updates options and
        // auto-saves.
        foreach (var color in _loaded.SkirmishColors.OrderBy(c => c.Number))
        {
            var vm = new PlayerColorViewModel(color);
            vm.PropertyChanged += Color_PropertyChanged;
            _colors.Add(vm);
            // A separate entry object holds the values to return to on reset.
            _originalColors[color.Number] = CloneEntry(color);
        }

        PlayersList.ItemsSource = _colors;
        PaletteItems.ItemsSource = _palette;
        // Options must exist before civ mappings are built, because each mapping gets its brush by
        // number through ResolveColorBrush, which reads _colorOptions.
        RefreshColorOptions();

        _civMappings.Clear();
        foreach (var mapping in _loaded.CivMappings)
        {
            _civMappings.Add(new CivMappingViewModel(mapping, ResolveColorBrush));
        }
        CivMappingsList.ItemsSource = _civMappings;
        RefreshCivColorBrushes();
        // Hooked after the civ view models exist so changing a civ's color index auto-saves.
        HookCivMappingChangeHandlers();

        if (_colors.Any())
        {
            // Raises SelectionChanged and fills the previews while _loadingData is still true, so
            // nothing is saved yet.
            PlayersList.SelectedIndex = 0;
        }
        _loadingData = false;
    }

    private void Color_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not PlayerColorViewModel vm)
        {
            return;
        }

        // Only the five color properties count; the slider handlers save shade changes themselves.
        if (e.PropertyName is nameof(PlayerColorViewModel.ObjectsColor)
            or nameof(PlayerColorViewModel.SelectionColor)
            or nameof(PlayerColorViewModel.MinimapColor)
            or nameof(PlayerColorViewModel.UiColor)
            or nameof(PlayerColorViewModel.CorpseColor))
        {
            // Updates the option with the same Number in place; with no match the option list is
            // left as is.
            _colorOptions.FirstOrDefault(o => o.Number == vm.Number)?.Update(vm);
            RefreshCivColorBrushes();
            AutoSave("color updated");
        }
    }

    private void PlayersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The cast gives null when nothing is selected, and UpdatePreviews then clears the
        // previews.
        _selectedColor = PlayersList.SelectedItem as PlayerColorViewModel;
        UpdatePreviews();
    }

    private void HighlightSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_suppressSliderUpdates)
        {
            return;
        }

        if (_selectedColor is null)
        {
            return;
        }

        // Both slider values are read so highlight and shadow are always applied as a pair.
        _selectedColor.ApplyShades(HighlightSlider.Value, ShadowSlider.Value);
        UpdatePreviewLabels();
        UpdatePreviews();
        AutoSave("highlight adjusted");
    }

    private void ShadowSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_suppressSliderUpdates)
        {
            return;
        }

        if (_selectedColor is null)
        {
            return;
        }

        _selectedColor.ApplyShades(HighlightSlider.Value, ShadowSlider.Value);
        UpdatePreviewLabels();
        UpdatePreviews();
        AutoSave("shadow adjusted");
    }

    private void PaletteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedColor is null)
        {
            return;
        }

        if (sender is FrameworkElement element &&
            element.DataContext is PaletteSwatch swatch)
        {
            _selectedColor.SetBaseColor(swatch.Color);
            // After a new base color, the current slider shades are reapplied so highlight and
            // shadow follow it.
            _selectedColor.ApplyShades(HighlightSlider.Value, ShadowSlider.Value);
            UpdatePreviews();
            AutoSave("swatch applied");
        }
    }

    private void CustomColorPicker_ColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        if (_suppressColorPickerUpdates)
        {
            return;
        }

        ApplyCustomColor(args.NewColor);
    }

    private void ApplyToAll_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedColor is null)
        {
            return;
        }

        foreach (var color in _colors)
        {
            // Every color, the selected one included, gets the selected base color and its
            // highlight and shadow factors.
            color.SetBaseColor(_selectedColor.ObjectsColor);
            color.ApplyShades(_selectedColor.HighlightFactor, _selectedColor.ShadowFactor);
        }

        UpdatePreviews();
        AutoSave("applied to all");
    }

    private void ResetSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedColor is null)
        {
            return;
        }

        // Without a snapshot for this Number the reset does nothing.
        if (_originalColors.TryGetValue(_selectedColor.Number, out var original))
        {
            _selectedColor.ResetTo(original);
            UpdatePreviews();
            AutoSave("reset player");
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_loaded is null)
        {
            StatusLabel.Text = "Nothing to save";
            return;
        }

        if (string.IsNullOrWhiteSpace(_loaded.PlayerColorsPath))
        {
            StatusLabel.Text = "Player colors file missing; install the mod first.";
            return;
        }

        try
        {
            // The full color and mapping lists are written, not only changed entries.
            var updated = _colors.Select(c => c.ToEntry()).ToList();
            var civMappings = _civMappings.Select(c => c.ToModel()).ToList();
            _playerColorService.Save(_loaded, updated, civMappings);
            StatusLabel.Text = "Saved";

            foreach (var entry in updated)
            {
                // Moves the reset point to what was just saved.
                _originalColors[entry.Number] = CloneEntry(entry);
            }
        }
        catch (Exception ex)
        {
            // On failure the snapshots keep their earlier values and the message is shown.
            StatusLabel.Text = $"Save failed: {ex.Message}";
        }
    }

    private void AutoSave(string reason)
    {
        // Skips saving while lists are being filled and before any load.
        if (_loadingData || _loaded is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_loaded.PlayerColorsPath))
        {
            StatusLabel.Text = "Player colors file missing; install the mod first.";
            return;
        }

        try
        {
            var updated = _colors.Select(c => c.ToEntry()).ToList();
            var civMappings = _civMappings.Select(c => c.ToModel()).ToList();
            _playerColorService.Save(_loaded, updated, civMappings);
            // Unlike Save, the reset snapshots are left alone, so reset still returns to the last
            // load or manual save.
            StatusLabel.Text = $"Auto-saved ({reason}).";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Auto-save failed: {ex.Message}";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyCustomColor(Windows.UI.Color color)
    {
        if (_selectedColor is null)
        {
            // A picker change with no selection edits the first color and selects it in the list.
            _selectedColor = _colors.FirstOrDefault();
            PlayersList.SelectedItem = _selectedColor;
        }

        if (_selectedColor is null)
        {
            return;
        }

        _selectedColor.SetBaseColor(color);
        _selectedColor.ApplyShades(HighlightSlider.Value, ShadowSlider.Value);
        UpdatePreviews();
        AutoSave("custom color");
    }

    private void UpdatePreviews()
    {
        // Held from here until every slider and label reflects the selected color.
        _suppressSliderUpdates = true;
        if (_selectedColor is null)
        {
            BasePreview.Background = null;
            HighlightPreview.Background = null;
            CorpsePreview.Background = null;
            HighlightValueLabel.Text = string.Empty;
            ShadowValueLabel.Text = string.Empty;
            // Clears the mask tint to transparent.
            UpdateSpartanMaskColor(null);
            _suppressSliderUpdates = false;
            return;
        }

        BasePreview.Background = _selectedColor.ObjectsBrush;
        HighlightPreview.Background = _selectedColor.SelectionBrush;
        CorpsePreview.Background = _selectedColor.CorpseBrush;
        UpdateSpartanMaskColor(_selectedColor.ObjectsColor);
        HighlightSlider.Value = _selectedColor.HighlightFactor;
        ShadowSlider.Value = _selectedColor.ShadowFactor;
        UpdatePreviewLabels();
        // The picker may be null, for example when a color change arrives before the control
        // exists.
        if (CustomColorPicker is not null)
        {
            // Setting the picker's color raises ColorChanged; the flag stops that from calling
            // ApplyCustomColor and saving.
            _suppressColorPickerUpdates = true;
            CustomColorPicker.Color = _selectedColor.ObjectsColor;
            _suppressColorPickerUpdates = false;
        }
        _suppressSliderUpdates = false;
    }

    private void UpdatePreviewLabels()
    {
        // Two decimals, so a value of 1.5 shows as "Highlight boost: 1.50x".
        HighlightValueLabel.Text = $"Highlight boost: {HighlightSlider.Value:0.00}x";
        ShadowValueLabel.Text = $"Shadow depth: {ShadowSlider.Value:0.00}x";
    }

    private void RefreshColorOptions()
    {
        _colorOptions.Clear();
        foreach (var color in _colors.OrderBy(c => c.Number))
        {
            _colorOptions.Add(ColorOption.From(color));
        }
        RefreshCivColorBrushes();
    }

    private Brush ResolveColorBrush(int colorIndex)
    {
        // A number with no option, such as one missing from the file, resolves to the transparent
        // brush.
        var option = _colorOptions.FirstOrDefault(c => c.Number == colorIndex);
        if (option?.Brush is Brush brush)
        {
            return brush;
        }
        return new SolidColorBrush(TransparentColor);
    }

    private void RefreshCivColorBrushes()
    {
        foreach (var civ in _civMappings)
        {
            foreach (var player in civ.Players)
            {
                // Reassigns every civ player's brush so color edits show in the civ list right
                // away.
                player.ColorBrush = ResolveColorBrush(player.ColorIndex);
            }
        }
    }

    private void HookCivMappingChangeHandlers()
    {
        foreach (var civ in _civMappings)
        {
            foreach (var player in civ.Players)
            {
                // Removing first keeps one subscription per player even if this runs again for the
                // same view models.
                player.PropertyChanged -= CivPlayerColor_PropertyChanged;
                player.PropertyChanged += CivPlayerColor_PropertyChanged;
            }
        }
    }

    private void CivPlayerColor_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CivPlayerColorViewModel.ColorIndex))
        {
            AutoSave("civ mapping updated");
        }
    }

    private void BuildPalette()
    {
        // Fixed opaque swatches shown in the palette; picking one sets the selected color's base.
        var colors = new[]
        {
            Windows.UI.Color.FromArgb(255, 28, 156, 214),
            Windows.UI.Color.FromArgb(255, 203, 67, 53),
            Windows.UI.Color.FromArgb(255, 60, 118, 61),
            Windows.UI.Color.FromArgb(255, 255, 193, 7),
            Windows.UI.Color.FromArgb(255, 114, 78, 199),
            Windows.UI.Color.FromArgb(255, 8, 189, 159),
            Windows.UI.Color.FromArgb(255, 251, 140, 0),
            Windows.UI.Color.FromArgb(255, 52, 152, 219),
            Windows.UI.Color.FromArgb(255, 244, 114, 182),
            Windows.UI.Color.FromArgb(255, 96, 125, 139),
            Windows.UI.Color.FromArgb(255, 240, 240, 240),
            Windows.UI.Color.FromArgb(255, 50, 50, 50),
            Windows.UI.Color.FromArgb(255, 189, 195, 199),
            Windows.UI.Color.FromArgb(255, 46, 204, 113),
            Windows.UI.Color.FromArgb(255, 255, 99, 71),
            Windows.UI.Color.FromArgb(255, 255, 87, 51)
        };

        _palette.Clear();
        foreach (var color in colors)
        {
            _palette.Add(new PaletteSwatch(color));
        }
    }

    private void InitializeSpartanMask()
    {
        var host = SpartanMaskHost;
        if (host is null)
        {
            return;
        }

        var compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;
        // The image loads from the app package, and its shape is used as the mask.
        var surface = LoadedImageSurface.StartLoadFromUri(new Uri("ms-appx:///Assets/spartan_01_d.png"));
        var surfaceBrush = compositor.CreateSurfaceBrush(surface);
        // Fills the host and crops evenly from the center.
        surfaceBrush.Stretch = CompositionStretch.UniformToFill;
        surfaceBrush.HorizontalAlignmentRatio = 0.5f;
        surfaceBrush.VerticalAlignmentRatio = 0.5f;

        _maskColorBrush = compositor.CreateColorBrush(TransparentColor);
        _maskBrush = compositor.CreateMaskBrush();
        _maskBrush.Mask = surfaceBrush;
        // Only the mask's opaque areas show the solid color, so the image's outline is drawn in
        // the tint.
        _maskBrush.Source = _maskColorBrush;

        _maskVisual = compositor.CreateSpriteVisual();
        _maskVisual.Brush = _maskBrush;
        // The sprite is drawn as a child of the host element's visual.
        ElementCompositionPreview.SetElementChildVisual(host, _maskVisual);

        // Keeps the sprite the same size as the host when it resizes.
        host.SizeChanged += (_, args) =>
        {
            if (_maskVisual is not null)
            {
                _maskVisual.Size = new Vector2((float)args.NewSize.Width, (float)args.NewSize.Height);
            }
        };
    }

    private void UpdateSpartanMaskColor(Windows.UI.Color? color)
    {
        if (_maskColorBrush is null || _maskVisual is null || _maskBrush is null)
        {
            return;
        }

        if (color.HasValue)
        {
            var value = color.Value;
            // Alpha 180 of 255 keeps the tint partly see-through; a base of (28,156,214) becomes
            // ARGB (180,28,156,214).
            _maskColorBrush.Color = Windows.UI.Color.FromArgb(180, value.R, value.G, value.B);
        }
        else
        {
            _maskColorBrush.Color = TransparentColor;
        }

        // Sets the size from the host's current size, so the sprite matches it even before any
        // SizeChanged has fired.
        _maskVisual.Size = new Vector2((float)SpartanMaskHost.ActualWidth, (float)SpartanMaskHost.ActualHeight);
    }

    /// <summary>
    /// Copies the six listed properties into a new entry.
    /// </summary>
    private static PlayerColorEntry CloneEntry(PlayerColorEntry entry)
    {
        return new PlayerColorEntry
        {
            Number = entry.Number,
            Objects = entry.Objects,
            Corpse = entry.Corpse,
            Selection = entry.Selection,
            Minimap = entry.Minimap,
            Ui = entry.Ui
        };
    }
}
