using System.Windows;
using System.Windows.Input;

namespace PrideVio.Views;

public partial class LargeTypeWindow : Window
{
    private bool _closing;

    public LargeTypeWindow(string text)
    {
        InitializeComponent();
        LargeText.Text = text;

        var area = SystemParameters.WorkArea;
        Left   = area.Left;
        Top    = area.Top;
        Width  = area.Width;
        Height = area.Height;
        // Inside the Viewbox the text gets unlimited width, so wrapping needs an explicit limit.
        LargeText.MaxWidth = area.Width - 80;

        Loaded += (_, _) => Activate();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) CloseOnce();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e) => CloseOnce();

    private void Window_Deactivated(object sender, EventArgs e) => CloseOnce();

    // Close deactivates the window, which would call Close a second time.
    private void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }
}
