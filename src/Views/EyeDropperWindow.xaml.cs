using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingRect = System.Drawing.Rectangle;
using WpfCanvas = System.Windows.Controls.Canvas;

namespace PrideVio.Views;

public partial class EyeDropperWindow : Window
{
    // 돋보기에 보이는 픽셀 수 (가로·세로, 홀수라 가운데가 커서 픽셀)
    private const int Cells = 11;

    private readonly DrawingRect  _bounds;
    private readonly BitmapSource _screen;

    public Color? PickedColor { get; private set; }
    public int PickX { get; private set; }
    public int PickY { get; private set; }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public EyeDropperWindow()
    {
        InitializeComponent();

        Left   = SystemParameters.VirtualScreenLeft;
        Top    = SystemParameters.VirtualScreenTop;
        Width  = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        // The screen is read with GDI once, before this window covers it, so the overlay never
        // tints the picked colours. Coordinates are the same screen pixels GetCursorPos returns.
        _bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        using var bmp = new DrawingBitmap(_bounds.Width, _bounds.Height);
        using (var g = DrawingGraphics.FromImage(bmp))
            g.CopyFromScreen(_bounds.X, _bounds.Y, 0, 0, _bounds.Size);
        var hbmp = bmp.GetHbitmap();
        try
        {
            _screen = Imaging.CreateBitmapSourceFromHBitmap(hbmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            _screen.Freeze();
        }
        finally { DeleteObject(hbmp); }
    }

    /// <summary>
    /// The colour of the screen pixel under the cursor and that pixel's position relative to the
    /// capture; null when the cursor is outside it.
    /// </summary>
    private Color? ColorUnderCursor(out POINT screenPt, out int x, out int y)
    {
        GetCursorPos(out screenPt);
        x = screenPt.X - _bounds.X;
        y = screenPt.Y - _bounds.Y;
        if (x < 0 || y < 0 || x >= _screen.PixelWidth || y >= _screen.PixelHeight) return null;
        // 32-bit BGR(A) pixel
        var px = new byte[4];
        _screen.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
        return Color.FromRgb(px[2], px[1], px[0]);
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (ColorUnderCursor(out _, out int x, out int y) is not Color c) return;

        // Near the screen edge the crop stops at the edge, so the frame is then off-centre.
        int cx = Math.Clamp(x - Cells / 2, 0, _screen.PixelWidth - Cells);
        int cy = Math.Clamp(y - Cells / 2, 0, _screen.PixelHeight - Cells);
        ZoomImage.Source = new CroppedBitmap(_screen, new Int32Rect(cx, cy, Cells, Cells));
        HexText.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        Swatch.Background = new SolidColorBrush(c);

        // 돋보기는 커서 오른쪽 아래, 화면 끝에서는 반대쪽
        var pos = e.GetPosition(RootCanvas);
        double left = pos.X + 20, top = pos.Y + 20;
        if (left + Magnifier.ActualWidth > ActualWidth) left = pos.X - 20 - Magnifier.ActualWidth;
        if (top + Magnifier.ActualHeight > ActualHeight) top = pos.Y - 20 - Magnifier.ActualHeight;
        WpfCanvas.SetLeft(Magnifier, left);
        WpfCanvas.SetTop(Magnifier, top);
        Magnifier.Visibility = Visibility.Visible;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        PickedColor = ColorUnderCursor(out var p, out _, out _);
        PickX = p.X;
        PickY = p.Y;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
