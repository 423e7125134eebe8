/*
 * Code-behind for a workshop view control. It re-raises button clicks and image load results as
 * its own four events, fades each card's backdrop and overlay in when a card image opens, and adds
 * pulsing composition drop-shadow glows to borders whose bound ModEntry has an update or is
 * popular. The glow handlers read the DataContext once, when the border loads.
 */
using System;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Numerics;
using Windows.UI;
using Haruspis.Models;

namespace Haruspis.Views
{
    public sealed partial class WorkshopView : UserControl
    {
        /// <summary>
        /// Each event is raised with the original sender and args, so listeners see the button or
        /// image as the sender, not this control.
        /// </summary>
        public event RoutedEventHandler? DiscoverDownloadRequested;
        public event RoutedEventHandler? RefreshRequested;
        /// <summary>
        /// Raised both by the main workshop image and by every card image, so one card alone can
        /// raise it twice.
        /// </summary>
        public event RoutedEventHandler? WorkshopImageLoaded;
        public event ExceptionRoutedEventHandler? WorkshopImageFailed;

        public WorkshopView()
        {
            this.InitializeComponent();
        }

        private void DiscoverDownload_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the null-conditional invoke does nothing, so the click has no
            // effect.
            DiscoverDownloadRequested?.Invoke(sender, e);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshRequested?.Invoke(sender, e);
        }

        private void WorkshopImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            WorkshopImageLoaded?.Invoke(sender, e);
        }

        private void WorkshopImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            WorkshopImageFailed?.Invoke(sender, e);
        }

        private void WorkshopCardImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            // Each card template holds two images that share this handler, so both images of one
            // card fade the backdrop in. The handler stays subscribed: a recycled card loads new
            // images after each filter change, and each of them must be counted by listeners.
            // Climbs from the opened image to an enclosing element so that FindName can reach the
            // CardBackdrop and CardOverlay borders declared beside it in the card template.
            var container = FindAncestor<FrameworkElement>(sender as DependencyObject);
            // With no enclosing FrameworkElement, neither fade runs and WorkshopImageLoaded is not
            // raised for this image.
            if (container == null) return;

            if (container.FindName("CardBackdrop") is Border backdrop)
            {
                // Opacity is reset to 0 on each call, so the card's second image restarts the fade
                // from transparent.
                FadeInElement(backdrop, 1);
            }

            if (container.FindName("CardOverlay") is Border overlay)
            {
                FadeInElement(overlay, 1);
            }

            WorkshopImageLoaded?.Invoke(sender, e);
        }

        private void UpdateGlow_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Border element) return;
            // Only checked at Loaded: a later change of DataContext or HasUpdate neither adds nor
            // removes the glow here.
            if (element.DataContext is not ModEntry mod || !mod.HasUpdate) return;

            var visual = ElementCompositionPreview.GetElementVisual(element);
            var compositor = visual.Compositor;

            var dropShadow = compositor.CreateDropShadow();
            dropShadow.Color = Windows.UI.Color.FromArgb(255, 74, 163, 255);
            dropShadow.BlurRadius = 12f;
            dropShadow.Opacity = 0.6f;
            dropShadow.Offset = Vector3.Zero;

            var spriteVisual = compositor.CreateSpriteVisual();
            spriteVisual.Shadow = dropShadow;
            // ActualWidth and ActualHeight may still be 0 before layout; the SizeChanged handler
            // below then gives the sprite its real size.
            spriteVisual.Size = new Vector2((float)element.ActualWidth, (float)element.ActualHeight);

            // The sprite becomes the border's child visual, and its shadow is cast from the
            // sprite's size, so the glow follows the border's bounds.
            ElementCompositionPreview.SetElementChildVisual(element, spriteVisual);

            // Keeps the sprite, and with it the shadow, matching the border as it resizes.
            element.SizeChanged += (_, args) =>
            {
                spriteVisual.Size = new Vector2((float)args.NewSize.Width, (float)args.NewSize.Height);
            };

            // Blur runs 12 to 24 at 1.1 s and back to 12 at 2.2 s, forever; the opacity animation
            // has the same duration, so both peak together.
            var blurAnimation = compositor.CreateScalarKeyFrameAnimation();
            blurAnimation.InsertKeyFrame(0f, 12f);
            blurAnimation.InsertKeyFrame(0.5f, 24f);
            blurAnimation.InsertKeyFrame(1f, 12f);
            blurAnimation.Duration = TimeSpan.FromSeconds(2.2);
            blurAnimation.IterationBehavior = AnimationIterationBehavior.Forever;
            // nameof yields "BlurRadius", the property name StartAnimation needs to find the
            // animated value.
            dropShadow.StartAnimation(nameof(Microsoft.UI.Composition.DropShadow.BlurRadius), blurAnimation);

            var opacityAnimation = compositor.CreateScalarKeyFrameAnimation();
            opacityAnimation.InsertKeyFrame(0f, 0.45f);
            opacityAnimation.InsertKeyFrame(0.5f, 0.85f);
            opacityAnimation.InsertKeyFrame(1f, 0.45f);
            opacityAnimation.Duration = TimeSpan.FromSeconds(2.2);
            opacityAnimation.IterationBehavior = AnimationIterationBehavior.Forever;
            dropShadow.StartAnimation(nameof(Microsoft.UI.Composition.DropShadow.Opacity), opacityAnimation);
        }

        private void PopularGlow_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Border element) return;
            if (element.DataContext is not ModEntry mod || !mod.IsPopular) return;

            var visual = ElementCompositionPreview.GetElementVisual(element);
            var compositor = visual.Compositor;

            var dropShadow = compositor.CreateDropShadow();
            // Unlike the fixed blue of the update glow, the color comes from the mod itself.
            dropShadow.Color = mod.GetPopularAccentColor();
            dropShadow.BlurRadius = 20f;
            dropShadow.Opacity = 0.7f;
            dropShadow.Offset = Vector3.Zero;

            var spriteVisual = compositor.CreateSpriteVisual();
            spriteVisual.Shadow = dropShadow;
            spriteVisual.Size = new Vector2((float)element.ActualWidth, (float)element.ActualHeight);

            ElementCompositionPreview.SetElementChildVisual(element, spriteVisual);

            element.SizeChanged += (_, args) =>
            {
                spriteVisual.Size = new Vector2((float)args.NewSize.Width, (float)args.NewSize.Height);
            };

            var blurAnimation = compositor.CreateScalarKeyFrameAnimation();
            blurAnimation.InsertKeyFrame(0f, 16f);
            blurAnimation.InsertKeyFrame(0.5f, 28f);
            blurAnimation.InsertKeyFrame(1f, 16f);
            // A 2.6 s cycle peaking at 1.3 s, with a wider opacity swing (0.2 to 0.9) than the
            // update glow's 0.45 to 0.85.
            blurAnimation.Duration = TimeSpan.FromSeconds(2.6);
            blurAnimation.IterationBehavior = AnimationIterationBehavior.Forever;
            dropShadow.StartAnimation(nameof(Microsoft.UI.Composition.DropShadow.BlurRadius), blurAnimation);

            var opacityAnimation = compositor.CreateScalarKeyFrameAnimation();
            opacityAnimation.InsertKeyFrame(0f, 0.2f);
            opacityAnimation.InsertKeyFrame(0.5f, 0.9f);
            opacityAnimation.InsertKeyFrame(1f, 0.2f);
            opacityAnimation.Duration = TimeSpan.FromSeconds(2.6);
            opacityAnimation.IterationBehavior = AnimationIterationBehavior.Forever;
            dropShadow.StartAnimation(nameof(Microsoft.UI.Composition.DropShadow.Opacity), opacityAnimation);
        }

        /// <summary>
        /// The nearest visual parent of start that is a T, or null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
        {
            // The search begins at the parent, so start itself is never returned even when it is a
            // T.
            var current = start == null ? null : VisualTreeHelper.GetParent(start);
            while (current != null && current is not T)
            {
                current = VisualTreeHelper.GetParent(current);
            }

            // Null when the root is passed without finding a T, or when start was null.
            return current as T;
        }

        private static void FadeInElement(UIElement element, double targetOpacity)
        {
            // Opacity is zeroed before the element is made visible so it does not show at its old
            // opacity for a frame.
            element.Opacity = 0;
            element.Visibility = Visibility.Visible;

            var storyboard = new Storyboard();
            var animation = new DoubleAnimation
            {
                From = 0,
                To = targetOpacity,
                Duration = TimeSpan.FromMilliseconds(350),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(animation, element);
            // Animates Opacity from 0 to targetOpacity over 350 ms with an ease-out curve; with
            // the default hold-end fill the value stays at targetOpacity afterwards.
            Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
            storyboard.Children.Add(animation);
            // The storyboard is not stored, so a later call cannot stop this one; it just starts
            // its own animation on the same property.
            storyboard.Begin();
        }
    }
}
