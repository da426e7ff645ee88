/*
 * WPF matrix animation that moves each of the six matrix components from From to To along an
 * ease-out cubic curve. Both endpoints are dependency properties that default to the identity
 * matrix.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace JalsaLor.Desktop.Views;

public sealed class SmoothMatrixAnimation : MatrixAnimationBase
{
    public static readonly DependencyProperty FromProperty = DependencyProperty.Register(
        nameof(From),
        typeof(Matrix),
        typeof(SmoothMatrixAnimation),
        new PropertyMetadata(Matrix.Identity));

    public static readonly DependencyProperty ToProperty = DependencyProperty.Register(
        nameof(To),
        typeof(Matrix),
        typeof(SmoothMatrixAnimation),
        new PropertyMetadata(Matrix.Identity));

    public Matrix From
    {
        get => (Matrix)GetValue(FromProperty);
        set => SetValue(FromProperty, value);
    }

    public Matrix To
    {
        get => (Matrix)GetValue(ToProperty);
        set => SetValue(ToProperty, value);
    }

    /// <summary>
    /// Freezable cloning requires a fresh instance of this exact type.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new SmoothMatrixAnimation();

    protected override Matrix GetCurrentValueCore(Matrix defaultOriginValue, Matrix defaultDestinationValue, AnimationClock animationClock)
    {
        ArgumentNullException.ThrowIfNull(animationClock);
        // Computes 1-(1-t)^3. For example, t=0.5 gives 0.875. A null clock progress counts as 0,
        // which returns From.
        var progress = 1 - Math.Pow(1 - (animationClock.CurrentProgress ?? 0), 3);
        // The default origin and destination supplied by WPF are ignored, so unset endpoints
        // animate from or to identity.
        var source = From;
        var destination = To;
        // The components are blended directly, so the frames between two rotations are generally
        // not pure rotations.
        return new Matrix(
            source.M11 + ((destination.M11 - source.M11) * progress),
            source.M12 + ((destination.M12 - source.M12) * progress),
            source.M21 + ((destination.M21 - source.M21) * progress),
            source.M22 + ((destination.M22 - source.M22) * progress),
            source.OffsetX + ((destination.OffsetX - source.OffsetX) * progress),
            source.OffsetY + ((destination.OffsetY - source.OffsetY) * progress));
    }
}
