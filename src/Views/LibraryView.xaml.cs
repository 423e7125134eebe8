/*
 * Code-behind for the library screen. Most XAML handlers here only re-raise a matching public
 * event, so a host decides what play, menu, platform and activity actions do. The view drives some
 * visuals itself: a pulsing composition shadow and scale animation on the play button for popular
 * mods, scroll hints tied to the mods list's inner ScrollViewer, an empty-state toggle for the
 * activity list, and fade-ins for loaded images. Subscriptions to the activity items vector and
 * the scroll viewer are made on Loaded and removed on Unloaded.
 */
using System;
using Windows.Storage;
using Windows.UI;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using System.Numerics;
using Windows.Foundation.Collections;
using Haruspis.Models;
using Haruspis.Services;
using System.Net.Http;
using Windows.System;
using WinRT.Interop;

namespace Haruspis.Views;

public sealed partial class LibraryView : UserControl
{
  // Popular mod glow effect variables
  private DropShadow? _playGlowShadow;
  /// <summary>
  /// Sprite hosting the drop shadow, set as PlayButtonGlow's child visual. It is null while the
  /// glow is off, which lets the size handler skip work.
  /// </summary>
  private SpriteVisual? _playGlowVisual;
  /// <summary>
  /// Built on the first popular mod and reused afterwards. It is only stopped, not rebuilt, when
  /// the glow turns off.
  /// </summary>
  private Storyboard? _playButtonPulseStoryboard;
  /// <summary>
  /// Keeps the SizeChanged handler from being added more than once across repeated glow updates.
  /// </summary>
  private bool _playGlowSizeHooked;
  /// <summary>
  /// Items collection whose VectorChanged is subscribed while the activity list is loaded. The flag
  /// below stops HookActivityList from subscribing twice.
  /// </summary>
  private IObservableVector<object>? _activityItemsVector;
  private bool _activityItemsHooked;
  /// <summary>
  /// ScrollViewer found inside the mods list template, cached between Loaded and Unloaded.
  /// </summary>
  private ScrollViewer? _modsListScrollViewer;

  public event TypedEventHandler<ListView, ItemClickEventArgs> ModsListItemClick;
  public event TypedEventHandler<object, RightTappedRoutedEventArgs> ModItemRightTapped;
  public event RoutedEventHandler ModContextUninstallRequested;
  public event RoutedEventHandler EmptyMenuPreferencesRequested;
  public event RoutedEventHandler PlayRequested;
  public event RoutedEventHandler PlatformSelectRequested;
  public event RoutedEventHandler PlatformMenuItemRequested;
  public event RoutedEventHandler SettingsRequested;
  public event RoutedEventHandler PackRequested;
  public event RoutedEventHandler VerifyRequested;
  public event RoutedEventHandler UninstallRequested;
  public event RoutedEventHandler SkinTeaserRequested;
  public event RoutedEventHandler LookingToPlayRequested;
  public event SelectionChangedEventHandler LookingToPlaySelectionChanged;
  public event RoutedEventHandler LookingToPlayInfoRequested;
  public event TypedEventHandler<object, ItemClickEventArgs> ActivityItemClickRequested;

  public LibraryView()
  {
    this.InitializeComponent();

    // These load and unload hooks make and release the subscriptions along with each list's
    // visual-tree lifetime.
    ActivityList.Loaded += ActivityList_Loaded;
    ActivityList.Unloaded += ActivityList_Unloaded;
    ModsList.Loaded += ModsList_Loaded;
    ModsList.Unloaded += ModsList_Unloaded;
  }

  /// <summary>
  /// Turns the play-button glow on for a popular mod and off otherwise. Each call that turns it on
  /// creates a new shadow and sprite, but the size handler and storyboard are reused. Nothing
  /// happens until both named XAML parts exist.
  /// </summary>
  public void UpdatePlayButtonGlow(ModEntry? mod)
  {
    if (PlayButtonGlow == null || PlayButton == null)
      return;

    // A null mod, and an IsPopular that is false or null, both take this off path.
    if (mod?.IsPopular != true)
    {
      PlayButtonGlow.Visibility = Visibility.Collapsed;
      // Detaching the child visual removes the shadow. The scale is reset to 1 so the button does
      // not stay enlarged mid-pulse.
      ElementCompositionPreview.SetElementChildVisual(PlayButtonGlow, null);
      _playButtonPulseStoryboard?.Stop();
      if (PlayButton.RenderTransform is ScaleTransform resetScale)
      {
        resetScale.ScaleX = 1;
        resetScale.ScaleY = 1;
      }
      _playGlowShadow = null;
      _playGlowVisual = null;
      return;
    }

    PlayButtonGlow.Visibility = Visibility.Visible;
    PlayButtonGlow.BorderBrush = new SolidColorBrush(mod.GetPopularAccentColor());
    PlayButtonGlow.Background = mod.PopularAccentBackgroundBrush;

    // The Border's own composition visual supplies the compositor used to build the shadow.
    var visual = ElementCompositionPreview.GetElementVisual(PlayButtonGlow);
    var compositor = visual.Compositor;

    _playGlowShadow = compositor.CreateDropShadow();
    _playGlowShadow.Color = mod.GetPopularAccentColor();
    _playGlowShadow.BlurRadius = 16;
    _playGlowShadow.Opacity = 0.7f;
    _playGlowShadow.Offset = System.Numerics.Vector3.Zero;

    _playGlowVisual = compositor.CreateSpriteVisual();
    _playGlowVisual.Shadow = _playGlowShadow;
    // ActualWidth and ActualHeight are 0 before first layout; PlayButtonGlow_SizeChanged corrects
    // the size afterwards.
    _playGlowVisual.Size = new System.Numerics.Vector2((float)PlayButtonGlow.ActualWidth, (float)PlayButtonGlow.ActualHeight);
    ElementCompositionPreview.SetElementChildVisual(PlayButtonGlow, _playGlowVisual);

    if (!_playGlowSizeHooked)
    {
      PlayButtonGlow.SizeChanged += PlayButtonGlow_SizeChanged;
      _playGlowSizeHooked = true;
    }

    // Blur pulses 16→28→16 over 2.6 s and repeats forever. Opacity below uses the same period,
    // 0.2→0.9→0.2, and takes over from the static 0.7 set above.
    var blurAnimation = compositor.CreateScalarKeyFrameAnimation();
    blurAnimation.InsertKeyFrame(0f, 16f);
    blurAnimation.InsertKeyFrame(0.5f, 28f);
    blurAnimation.InsertKeyFrame(1f, 16f);
    blurAnimation.Duration = TimeSpan.FromSeconds(2.6);
    blurAnimation.IterationBehavior = AnimationIterationBehavior.Forever;
    _playGlowShadow.StartAnimation("BlurRadius", blurAnimation);

    var opacityAnimation = compositor.CreateScalarKeyFrameAnimation();
    opacityAnimation.InsertKeyFrame(0f, 0.2f);
    opacityAnimation.InsertKeyFrame(0.5f, 0.9f);
    opacityAnimation.InsertKeyFrame(1f, 0.2f);
    opacityAnimation.Duration = TimeSpan.FromSeconds(2.6);
    opacityAnimation.IterationBehavior = AnimationIterationBehavior.Forever;
    _playGlowShadow.StartAnimation("Opacity", opacityAnimation);

    // An existing ScaleTransform is reused; any other RenderTransform is replaced.
    var scale = PlayButton.RenderTransform as ScaleTransform;
    if (scale == null)
    {
      scale = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
      PlayButton.RenderTransform = scale;
    }

    // The storyboard targets the transform present when it is first built. Scale goes 1.0→1.05 and
    // glow opacity 0.35→0.9, each auto-reversing over 1.3 s, so one cycle is 2.6 s like the
    // shadow.
    if (_playButtonPulseStoryboard == null)
    {
      _playButtonPulseStoryboard = new Storyboard();

      var scaleXAnim = new DoubleAnimation
      {
        From = 1.0,
        To = 1.05,
        Duration = TimeSpan.FromSeconds(1.3),
        AutoReverse = true,
        RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
      };

      var scaleYAnim = new DoubleAnimation
      {
        From = 1.0,
        To = 1.05,
        Duration = TimeSpan.FromSeconds(1.3),
        AutoReverse = true,
        RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
      };

      var glowOpacityAnim = new DoubleAnimation
      {
        From = 0.35,
        To = 0.9,
        Duration = TimeSpan.FromSeconds(1.3),
        AutoReverse = true,
        RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
      };

      Storyboard.SetTarget(scaleXAnim, scale);
      Storyboard.SetTargetProperty(scaleXAnim, nameof(ScaleTransform.ScaleX));

      Storyboard.SetTarget(scaleYAnim, scale);
      Storyboard.SetTargetProperty(scaleYAnim, nameof(ScaleTransform.ScaleY));

      Storyboard.SetTarget(glowOpacityAnim, PlayButtonGlow);
      Storyboard.SetTargetProperty(glowOpacityAnim, nameof(Border.Opacity));

      _playButtonPulseStoryboard.Children.Add(scaleXAnim);
      _playButtonPulseStoryboard.Children.Add(scaleYAnim);
      _playButtonPulseStoryboard.Children.Add(glowOpacityAnim);
    }

    _playButtonPulseStoryboard.Begin();
  }

  /// <summary>
  /// Only ListView senders are forwarded, because the public event is typed to ListView.
  /// </summary>
  private void ModsList_ItemClick(object sender, ItemClickEventArgs args)
  {
    if (sender is ListView listView)
    {
      this.ModsListItemClick?.Invoke(listView, args);
    }
  }

  /// <summary>
  /// This handler and the ones after it, through ActivityList_ItemClick, pass the original sender
  /// and args to their event. Nothing happens without a subscriber.
  /// </summary>
  private void ModItem_RightTapped(object sender, RightTappedRoutedEventArgs e)
  {
    this.ModItemRightTapped?.Invoke(sender, e);
  }

  private void ModContextUninstall_Click(object sender, RoutedEventArgs e)
  {
    this.ModContextUninstallRequested?.Invoke(sender, e);
  }

  private void EmptyMenuPreferences_Click(object sender, RoutedEventArgs e)
  {
    this.EmptyMenuPreferencesRequested?.Invoke(sender, e);
  }

  private void PlayButton_Click(object sender, RoutedEventArgs e)
  {
    this.PlayRequested?.Invoke(sender, e);
  }

  private void PlatformSelectButton_Click(object sender, RoutedEventArgs e)
  {
    this.PlatformSelectRequested?.Invoke(sender, e);
  }

  private void PlatformMenuItem_Click(object sender, RoutedEventArgs e)
  {
    this.PlatformMenuItemRequested?.Invoke(sender, e);
  }

  private void SettingsIconButton_Click(object sender, RoutedEventArgs e)
  {
    this.SettingsRequested?.Invoke(sender, e);
  }

  private void PackMenuItem_Click(object sender, RoutedEventArgs e)
  {
    this.PackRequested?.Invoke(sender, e);
  }

  private void VerifyMenuItem_Click(object sender, RoutedEventArgs e)
  {
    this.VerifyRequested?.Invoke(sender, e);
  }

  private void UninstallMenuItem_Click(object sender, RoutedEventArgs e)
  {
    this.UninstallRequested?.Invoke(sender, e);
  }

  private void SkinTeaserButton_Click(object sender, RoutedEventArgs e)
  {
    this.SkinTeaserRequested?.Invoke(sender, e);
  }

  private void LookingToPlayButton_Click(object sender, RoutedEventArgs e)
  {
    this.LookingToPlayRequested?.Invoke(sender, e);
  }

  private void LtpCardSelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    this.LookingToPlaySelectionChanged?.Invoke(sender, e);
  }

  private void LibraryLtpMoreInfoButton_Click(object sender, RoutedEventArgs e)
  {
    this.LookingToPlayInfoRequested?.Invoke(sender, e);
  }

  private void ActivityList_ItemClick(object sender, ItemClickEventArgs e)
  {
    this.ActivityItemClickRequested?.Invoke(sender, e);
  }

  private void ActivityList_Loaded(object sender, RoutedEventArgs e)
  {
    HookActivityList();
  }

  /// <summary>
  /// Clearing the flag lets the next Loaded hook the current Items collection again.
  /// </summary>
  private void ActivityList_Unloaded(object sender, RoutedEventArgs e)
  {
    if (_activityItemsVector != null)
    {
      _activityItemsVector.VectorChanged -= ActivityItems_VectorChanged;
      _activityItemsVector = null;
    }
    _activityItemsHooked = false;
  }

  /// <summary>
  /// The lookup runs only while nothing is cached, so a later Loaded retries if no ScrollViewer was
  /// found.
  /// </summary>
  private void ModsList_Loaded(object sender, RoutedEventArgs e)
  {
    if (_modsListScrollViewer == null)
    {
      _modsListScrollViewer = FindDescendantScrollViewer(ModsList);
      if (_modsListScrollViewer != null)
        _modsListScrollViewer.ViewChanged += ModsListScrollViewer_ViewChanged;
    }

    UpdateModsListScrollHints();
  }

  private void ModsList_Unloaded(object sender, RoutedEventArgs e)
  {
    if (_modsListScrollViewer != null)
    {
      _modsListScrollViewer.ViewChanged -= ModsListScrollViewer_ViewChanged;
      _modsListScrollViewer = null;
    }
  }

  private void HookActivityList()
  {
    if (_activityItemsHooked || ActivityList == null)
      return;

    // The empty state is refreshed even when Items is null. The flag is set only after a
    // subscription succeeds.
    UpdateActivityEmptyState();
    var items = ActivityList.Items;
    if (items != null)
    {
      _activityItemsVector = items;
      _activityItemsVector.VectorChanged += ActivityItems_VectorChanged;
      _activityItemsHooked = true;
    }
  }

  private void ActivityItems_VectorChanged(IObservableVector<object> sender, IVectorChangedEventArgs args)
  {
    UpdateActivityEmptyState();
  }

  private void ModsListScrollViewer_ViewChanged(object? sender, Microsoft.UI.Xaml.Controls.ScrollViewerViewChangedEventArgs e)
  {
    UpdateModsListScrollHints();
  }

  /// <summary>
  /// A 1-pixel tolerance hides hints at the ends. With ScrollableHeight 500, an offset of 0.5 shows
  /// only the bottom hint and 499.5 shows only the top one. Content that fits (ScrollableHeight 0)
  /// shows neither.
  /// </summary>
  private void UpdateModsListScrollHints()
  {
    if (_modsListScrollViewer == null || ModsListScrollHintTop == null || ModsListScrollHintBottom == null)
      return;

    var canScrollUp = _modsListScrollViewer.VerticalOffset > 1;
    var canScrollDown = _modsListScrollViewer.VerticalOffset < (_modsListScrollViewer.ScrollableHeight - 1);

    ModsListScrollHintTop.Visibility = canScrollUp ? Visibility.Visible : Visibility.Collapsed;
    ModsListScrollHintBottom.Visibility = canScrollDown ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Exactly one of the empty-state element and the list is visible, depending on whether the list
  /// has items.
  /// </summary>
  private void UpdateActivityEmptyState()
  {
    if (ActivityEmptyState == null || ActivityList == null)
      return;

    var hasItems = ActivityList.Items.Count > 0;
    ActivityEmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
    ActivityList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Fades the opened image from 0 to 1 over 350 ms with ease-out, using a new storyboard per
  /// event.
  /// </summary>
  private void ActivityImage_ImageOpened(object sender, RoutedEventArgs e)
  {
    if (sender is not UIElement element)
      return;

    var storyboard = new Storyboard();
    var fade = new DoubleAnimation
    {
      From = 0,
      To = 1,
      Duration = TimeSpan.FromMilliseconds(350),
      EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
    };

    Storyboard.SetTarget(fade, element);
    Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));
    storyboard.Children.Add(fade);
    storyboard.Begin();
  }

  /// <summary>
  /// Same fade as activity images, but 250 ms.
  /// </summary>
  private void MenuIcon_ImageOpened(object sender, RoutedEventArgs e)
  {
    if (sender is not UIElement element)
      return;

    var storyboard = new Storyboard();
    var fade = new DoubleAnimation
    {
      From = 0,
      To = 1,
      Duration = TimeSpan.FromMilliseconds(250),
      EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
    };

    Storyboard.SetTarget(fade, element);
    Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));
    storyboard.Children.Add(fade);
    storyboard.Begin();
  }

  private void PlayButtonGlow_SizeChanged(object sender, SizeChangedEventArgs e)
  {
    if (_playGlowVisual != null)
      _playGlowVisual.Size = new System.Numerics.Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
  }

  /// <summary>
  /// Depth-first in child order, checking each child before descending into it. Returns the first
  /// ScrollViewer found, or null.
  /// </summary>
  private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
  {
    var childCount = VisualTreeHelper.GetChildrenCount(root);
    for (var i = 0; i < childCount; i++)
    {
      var child = VisualTreeHelper.GetChild(root, i);
      if (child is ScrollViewer scrollViewer)
        return scrollViewer;

      var nested = FindDescendantScrollViewer(child);
      if (nested != null)
        return nested;
    }

    return null;
  }

}
