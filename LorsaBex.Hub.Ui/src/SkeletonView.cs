/*
 * Shows a grey rounded block whose opacity loops between 0.85 and 0.45. The Loaded and Unloaded
 * handlers start and stop one named animation. SkeletonList repeats 64-high blocks to stand in for
 * a list.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>
/// Loading placeholder: a rounded block that pulses while visible.
/// </summary>
public sealed class SkeletonView : ContentView
{
    private static readonly Color BlockColor = Color.FromArgb("#E2E8F0");
    private const string AnimationName = "melvivikSkeletonPulse";

    public SkeletonView(double height, double? width = null, double cornerRadius = 8)
    {
        var block = new Border
        {
            BackgroundColor = BlockColor,
            StrokeThickness = 0,
            HeightRequest = height,
            StrokeShape = new RoundRectangle { CornerRadius = cornerRadius }
        };

        // Without a width the block fills the parent's width. With one, Start alignment keeps it
        // at the left instead of centred.
        if (width.HasValue)
        {
            block.WidthRequest = width.Value;
            block.HorizontalOptions = LayoutOptions.Start;
        }

        Content = block;
        Opacity = 0.85;
        Loaded += (_, _) => StartPulse();
        Unloaded += (_, _) => StopPulse();
    }

    /// <summary>Stack of placeholder rows mimicking a list.</summary>
    public static VerticalStackLayout SkeletonList(int rows)
    {
        var stack = new VerticalStackLayout { Spacing = 10 };
        for (int i = 0; i < rows; i++)
        {
            stack.Children.Add(new SkeletonView(64, cornerRadius: 12));
        }

        return stack;
    }

    private void StartPulse()
    {
        // Aborting first keeps a repeated Loaded from stacking a second loop under the same name.
        this.AbortAnimation(AnimationName);
        var pulse = new Animation();
        pulse.Add(0, 0.5, new Animation(v => Opacity = v, 0.85, 0.45, Easing.SinInOut));
        pulse.Add(0.5, 1, new Animation(v => Opacity = v, 0.45, 0.85, Easing.SinInOut));
        // Each 1100 ms cycle fades down over its first half and back up over its second. The
        // repeat callback always returns true, so only AbortAnimation ends the loop.
        pulse.Commit(this, AnimationName, length: 1100, repeat: () => true);
    }

    private void StopPulse()
    {
        // Restores the resting opacity, because the loop may have stopped mid-fade.
        this.AbortAnimation(AnimationName);
        Opacity = 0.85;
    }
}
