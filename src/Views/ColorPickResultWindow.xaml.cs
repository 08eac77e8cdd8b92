/*
 * Shows a picked colour as a swatch with hex and rgb text beside the screen point it came from. It
 * copies the hex to the clipboard and closes itself after five seconds.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PrideVio.Services;

namespace PrideVio.Views;

public partial class ColorPickResultWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public ColorPickResultWindow(Color color, int x, int y)
    {
        InitializeComponent();

        // Two uppercase hex digits per channel, so R 255, G 128, B 0 gives #FF8000.
        var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        Swatch.Background = new SolidColorBrush(color);
        HexText.Text = hex;
        RgbText.Text = $"rgb({color.R}, {color.G}, {color.B})";

        // x and y are screen pixels; the window is placed in device-independent units beside
        // them, on the other side when it would leave the screen.
        SourceInitialized += (_, _) =>
        {
            // The conversion needs the window's presentation source, which exists only from
            // SourceInitialized on.
            var p = PresentationSource.FromVisual(this)!.CompositionTarget.TransformFromDevice.Transform(new Point(x, y));
            Left = p.X + 16 + Width  > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth  ? p.X - 16 - Width  : p.X + 16;
            Top  = p.Y + 16 + Height > SystemParameters.VirtualScreenTop  + SystemParameters.VirtualScreenHeight ? p.Y - 16 - Height : p.Y + 16;
        };

        try { Clipboard.SetText(hex); }
        catch (Exception ex) { LogService.Warn("색상 클립보드 복사 실패: " + ex.Message); }

        _timer.Tick += (_, _) => Close();
        _timer.Start();
        // Stopping the timer on Closed keeps it from calling Close again after the window has
        // already closed.
        Closed += (_, _) => _timer.Stop();
    }
}
