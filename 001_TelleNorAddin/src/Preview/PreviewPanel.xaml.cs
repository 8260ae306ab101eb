using System.Windows;
using System.Windows.Controls;
namespace TelleNor.Addin.Preview;
public partial class PreviewPanel : UserControl
{
    public PreviewPanel(PreviewPanelViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
    // The PreviewControl replaces any pending candidate: the stage is single.
    public void SetPreviewControl(UIElement control)
    {
        HostGrid.Children.Clear();
        if (control != null)
        {
            control.Visibility = Visibility.Visible;
            HostGrid.Children.Add(control);
        }
    }
    // A candidate control that is mounted but still framing itself: invisible
    // until it has been zoomed to fit.
    public void AddPending(UIElement control)
    {
        // Hidden rather than collapsed, so it still takes part in layout and has a size while it
        // zooms to fit.
        control.Visibility = Visibility.Hidden;
        HostGrid.Children.Add(control);
    }
    public void Reveal(UIElement control)
    {
        control.Visibility = Visibility.Visible;
        // Iterates backwards so the indices stay valid while children are removed.
        for (int i = HostGrid.Children.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(HostGrid.Children[i], control))
            {
                HostGrid.Children.RemoveAt(i);
            }
        }
    }
    public void Remove(UIElement control)
    {
        HostGrid.Children.Remove(control);
    }
    // Captures the live control, shows the picture and hides the control
    // until the next change.
    public bool Freeze(FrameworkElement control)
    {
        var bitmap = ScreenSnapshot.Capture(control);
        // When capture fails nothing is hidden and false is returned, so the caller does not treat
        // the view as frozen.
        if (bitmap == null)
        {
            return false;
        }
        Snapshot.Source = bitmap;
        Snapshot.Visibility = Visibility.Visible;
        control.Visibility = Visibility.Hidden;
        return true;
    }
    // The control is null when there is no live control to show again.
    public void Unfreeze(UIElement control)
    {
        if (control != null)
        {
            control.Visibility = Visibility.Visible;
        }
        Snapshot.Visibility = Visibility.Collapsed;
        Snapshot.Source = null;
    }
}
