/*
 * Shows connection state as one of three looping storyboards on a sphere. Each State change, and
 * the Loaded event for changes made before load, stops all three and then starts the one matching
 * State after setting the base scale. Connected starts from a slightly enlarged 1.06 scale, the
 * others from 1.0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GarbeTraWpf.Controls;

public partial class PulsatingSphere : UserControl
{
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(SphereState), typeof(PulsatingSphere),
            new PropertyMetadata(SphereState.Disconnected, OnStateChanged));

    public SphereState State
    {
        get => (SphereState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public PulsatingSphere()
    {
        InitializeComponent();

        Loaded += (_, _) => ApplyState();
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((PulsatingSphere)d).ApplyState();

    private void ApplyState()
    {
        // Before load, the change is skipped and the Loaded handler applies it instead.
        if (!IsLoaded) return;

        // Stop all storyboards before starting the one for the current state
        GetStoryboard("DisconnectedStoryboard")?.Stop(this);
        GetStoryboard("ConnectingStoryboard")?.Stop(this);
        GetStoryboard("ConnectedStoryboard")?.Stop(this);

        switch (State)
        {
            case SphereState.Connecting:
                SphereScale.ScaleX = 1.0;
                SphereScale.ScaleY = 1.0;
                GetStoryboard("ConnectingStoryboard")?.Begin(this, isControllable: true);
                break;
            case SphereState.Connected:
                SphereScale.ScaleX = 1.06;
                SphereScale.ScaleY = 1.06;
                GetStoryboard("ConnectedStoryboard")?.Begin(this, isControllable: true);
                break;
            // Covers Disconnected and any other enum value.
            default:
                SphereScale.ScaleX = 1.0;
                SphereScale.ScaleY = 1.0;
                GetStoryboard("DisconnectedStoryboard")?.Begin(this, isControllable: true);
                break;
        }
    }

    private Storyboard? GetStoryboard(string key)
    {
        // A missing key or wrong resource type gives null, so that state simply has no animation.
        try { return (Storyboard)Resources[key]; }
        catch { return null; }
    }
}
