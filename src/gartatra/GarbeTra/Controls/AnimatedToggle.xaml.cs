/*
 * Pill-shaped switch whose whole appearance is derived from five boolean dependency properties.
 * Any change reruns Apply, which picks the background, border, knob animation, shimmer and
 * spinner, and icons from the current combination. A click doesn't change IsOn; it raises Toggled
 * with the requested value, so the owner decides and sets the properties back. Rounded clipping is
 * recomputed whenever the size changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarbeTraWpf.Controls;

public partial class AnimatedToggle : UserControl
{
    /// <summary>
    /// Default false; every property here shares the OnAnyChanged callback.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(AnimatedToggle),
            new PropertyMetadata(false, OnAnyChanged));

    public static readonly DependencyProperty IsConnectedProperty =
        DependencyProperty.Register(nameof(IsConnected), typeof(bool), typeof(AnimatedToggle),
            new PropertyMetadata(false, OnAnyChanged));

    public static readonly DependencyProperty IsPendingProperty =
        DependencyProperty.Register(nameof(IsPending), typeof(bool), typeof(AnimatedToggle),
            new PropertyMetadata(false, OnAnyChanged));

    public static readonly DependencyProperty IsConnectingProperty =
        DependencyProperty.Register(nameof(IsConnecting), typeof(bool), typeof(AnimatedToggle),
            new PropertyMetadata(false, OnAnyChanged));

    /// <summary>
    /// Defaults to true, unlike the others; when false, clicks are ignored.
    /// </summary>
    public static readonly DependencyProperty IsToggleEnabledProperty =
        DependencyProperty.Register(nameof(IsToggleEnabled), typeof(bool), typeof(AnimatedToggle),
            new PropertyMetadata(true, OnAnyChanged));

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public bool IsConnected
    {
        get => (bool)GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }

    public bool IsPending
    {
        get => (bool)GetValue(IsPendingProperty);
        set => SetValue(IsPendingProperty, value);
    }

    public bool IsConnecting
    {
        get => (bool)GetValue(IsConnectingProperty);
        set => SetValue(IsConnectingProperty, value);
    }

    public bool IsToggleEnabled
    {
        get => (bool)GetValue(IsToggleEnabledProperty);
        set => SetValue(IsToggleEnabledProperty, value);
    }

    /// <summary>
    /// The argument is the requested new state (!IsOn), not the current one.
    /// </summary>
    public event EventHandler<bool>? Toggled;

    public AnimatedToggle()
    {
        InitializeComponent();
        // Apply skips property changes made before load, so this handler runs it once to catch up.
        Loaded += (_, _) =>
        {
            UpdateClip();
            Apply();
        };
        SizeChanged += (_, _) => UpdateClip();
    }

    private static void OnAnyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((AnimatedToggle)d).Apply();

    private void Apply()
    {
        if (!IsLoaded) return;

        // Theme brushes are looked up on every Apply, with fixed fallbacks when a key isn't found.
        var primary = (Brush?)TryFindResource("GartatraBrandPrimaryBrush") ?? Brushes.Green;
        var card = (Brush?)TryFindResource("GartatraCardBackgroundBrush") ?? Brushes.White;
        var border = (Brush?)TryFindResource("GartatraCardBorderBrush") ?? Brushes.Gray;

        // Precedence: off gives card; on, not connected and pending gives card; on and connected
        // gives primary whatever IsPending is; on, not connected and not pending gives plain
        // white.
        if (!IsOn) Container.Background = card;
        else if (!IsConnected && IsPending) Container.Background = card;
        else if (IsConnected) Container.Background = primary;
        else Container.Background = Brushes.White;

        if (IsOn && !IsConnected)
        {
            // Semi-transparent black (alpha 0x73 of 0xFF) whenever the switch is on but not
            // connected.
            Container.BorderBrush = new SolidColorBrush(Color.FromArgb(0x73, 0x00, 0x00, 0x00));
        }
        else
        {
            Container.BorderBrush = border;
        }

        // The knob storyboard restarts on every Apply, even when IsOn didn't change.
        var knobSb = IsOn ? GetStoryboard("KnobToOn") : GetStoryboard("KnobToOff");
        knobSb?.Begin(this, isControllable: true);

        // Shimmer shows only while on, pending and not connected; the spinner is visible then but
        // rotates only if IsConnecting is also set, otherwise it rests at angle 0.
        var shouldShimmer = IsOn && !IsConnected && IsPending;
        if (shouldShimmer)
        {
            Shimmer.Opacity = 0.6;
            Spinner.Opacity = 1.0;

            GetStoryboard("ShimmerStoryboard")?.Begin(this, isControllable: true);

            if (IsConnecting)
            {
                GetStoryboard("SpinStoryboard")?.Begin(this, isControllable: true);
            }
            else
            {
                GetStoryboard("SpinStoryboard")?.Stop(this);
                SpinnerRotate.Angle = 0;
            }
        }
        else
        {
            Shimmer.Opacity = 0;
            Spinner.Opacity = 0;
            GetStoryboard("SpinStoryboard")?.Stop(this);
            GetStoryboard("ShimmerStoryboard")?.Stop(this);
        }

        // The check shows only when on and connected; the power icon shows only in the idle state,
        // with all three of IsPending, IsConnected and IsOn false.
        CheckIcon.Opacity = (IsConnected && IsOn) ? 1 : 0;
        PowerIcon.Opacity = (IsPending || IsConnected || IsOn) ? 0 : 1;
    }

    private System.Windows.Media.Animation.Storyboard? GetStoryboard(string key)
    {
        // A missing key or a non-Storyboard resource yields null, so callers' ?. calls skip that
        // animation.
        try { return (System.Windows.Media.Animation.Storyboard)Resources[key]; }
        catch { return null; }
    }

    private void UpdateClip()
    {
        try
        {
            var w = PillContent.ActualWidth;
            var h = PillContent.ActualHeight;
            // Sizes are 0 before layout; SizeChanged calls again once real sizes exist.
            if (w <= 0 || h <= 0) return;
            PillContent.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 35, 35);
        }
        catch
        {
            // ignore
        }
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        // A disabled toggle raises nothing.
        if (!IsToggleEnabled) return;
        Toggled?.Invoke(this, !IsOn);
    }
}
