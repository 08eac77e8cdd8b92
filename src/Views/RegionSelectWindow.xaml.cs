/*
 * Lets the user pick a screen rectangle on a frozen full-screen screenshot and reports it in
 * screenshot pixels. The screenshot is the canvas background, and four overlay rectangles dim
 * everything outside the current selection. A left-button drag sets the two corners. Once the drag
 * is released, the arrow keys move the end corner and Enter converts the selection to pixels in
 * SelectedRect before closing. Escape, or Enter on a selection under 4 units, closes with
 * SelectedRect null; the caller reads the property after the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;
using DrawingRect = System.Drawing.Rectangle;
using WpfCanvas = System.Windows.Controls.Canvas;

namespace PrideVio.Views;

public partial class RegionSelectWindow : Window
{
    private readonly DrawingRect  _screenBounds;
    private          Point        _startPoint;
    private          Point        _endPoint;
    private          bool         _isDragging;

    public DrawingRect? SelectedRect { get; private set; }

    public RegionSelectWindow(DrawingBitmap fullScreenshot, DrawingRect screenBounds)
    {
        InitializeComponent();

        _screenBounds = screenBounds;
        // screenBounds is in pixels and the window in device-independent units, so the bounds are
        // divided by the DPI scale here; Enter converts the selection back to pixels.
        var dpi = VisualTreeHelper.GetDpi(this);
        Left   = screenBounds.X      / dpi.DpiScaleX;
        Top    = screenBounds.Y      / dpi.DpiScaleY;
        Width  = screenBounds.Width  / dpi.DpiScaleX;
        Height = screenBounds.Height / dpi.DpiScaleY;

        // 전체화면 스크린샷을 배경으로 사용 (화면 고정 효과)
        RootCanvas.Background = CreateFrozenBrush(fullScreenshot);

        // Before any drag, the top overlay covers the whole window and the side overlays have zero
        // width, so the entire screenshot starts dimmed.
        OverlayTop.Width    = Width;
        OverlayTop.Height   = Height;
        OverlayBottom.Width = Width;
        OverlayLeft.Width   = 0;
        OverlayRight.Width  = 0;

        Loaded += (_, _) =>
        {
            // Centring waits for Loaded because ActualWidth and ActualHeight of the guide text are
            // 0 until the first layout.
            WpfCanvas.SetLeft(GuideText, (Width  - GuideText.ActualWidth)  / 2);
            WpfCanvas.SetTop(GuideText,  (Height - GuideText.ActualHeight) / 2);
        };
    }

    // ── 배경 브러시 (Freeze → 스레드 안전) ──────────────────────────────────

    private static ImageBrush CreateFrozenBrush(DrawingBitmap bmp)
    {
        using var ms = new MemoryStream();
        // The bitmap is written as BMP into memory so WPF can decode it as a BitmapImage.
        bmp.Save(ms, DrawingImageFormat.Bmp);
        ms.Position = 0;

        var src = new BitmapImage();
        src.BeginInit();
        src.StreamSource = ms;
        // OnLoad decodes the whole image at EndInit, which the stream's using disposal depends on;
        // Freeze then makes the image immutable and usable from other threads.
        src.CacheOption  = BitmapCacheOption.OnLoad;
        src.EndInit();
        src.Freeze();

        var brush = new ImageBrush(src);
        // The image is drawn unscaled from the top-left corner, so it lines up with the window's
        // origin.
        brush.Stretch    = Stretch.None;   // 1:1 픽셀 매핑
        brush.AlignmentX = AlignmentX.Left;
        brush.AlignmentY = AlignmentY.Top;
        brush.Freeze();

        return brush;
    }

    // ── 마우스 이벤트 ────────────────────────────────────────────────────────

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        _startPoint = e.GetPosition(RootCanvas);
        _isDragging = true;

        GuideText.Visibility      = Visibility.Collapsed;
        SelectionBorder.Visibility = Visibility.Visible;
        SizeLabel.Visibility       = Visibility.Visible;

        // Capture keeps move and up events coming to this window while the button is held.
        CaptureMouse();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        var current = e.GetPosition(RootCanvas);
        UpdateSelection(_startPoint, current);
    }

    private void Window_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging || e.ChangedButton != MouseButton.Left) return;

        _isDragging = false;
        ReleaseMouseCapture();

        var end = e.GetPosition(RootCanvas);
        // Stored so the arrow-key nudges and Enter can continue from where the drag ended.
        _endPoint = end;
        var rect = MakeRect(_startPoint, end);

        // A selection under 4 units in either direction gets no hint; the border stays visible,
        // but Enter on it closes without setting SelectedRect.
        if (rect.Width < 4 || rect.Height < 4) return; // 너무 작으면 무시

        // The hint is appended to the size text, and the next UpdateSelection overwrites it, so it
        // disappears after the first nudge.
        SizeLabelText.Text += "  ·  ↑↓←→ 미세조정  ·  Enter 확정";
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SelectedRect = null;
            Close();
            return;
        }

        // 드래그 완료 후 방향키 미세 조정
        if (!_isDragging && SelectionBorder.Visibility == Visibility.Visible)
        {
            double dx = 0;
            double dy = 0;
            // Shift makes each press move 10 units instead of 1.
            double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;

            switch (e.Key)
            {
                case Key.Left:  dx = -step; break;
                case Key.Right: dx = step;  break;
                case Key.Up:    dy = -step; break;
                case Key.Down:  dy = step;  break;
                case Key.Enter:
                    var finalRect = MakeRect(_startPoint, _endPoint);
                    if (finalRect.Width >= 4 && finalRect.Height >= 4)
                    {
                        var dpi = VisualTreeHelper.GetDpi(this);
                        // Converted from device-independent units to pixels of the screenshot,
                        // whose origin is the window's; e.g. at 150% scale a 200-unit width at
                        // X 100 becomes 300 pixels at X 150.
                        SelectedRect = new DrawingRect(
                            (int)(finalRect.X      * dpi.DpiScaleX),
                            (int)(finalRect.Y      * dpi.DpiScaleY),
                            (int)(finalRect.Width  * dpi.DpiScaleX),
                            (int)(finalRect.Height * dpi.DpiScaleY));
                    }
                    Close();
                    return;
                default:
                    // Other keys stay unhandled and change nothing.
                    return;
            }

            // Only the end corner moves and the start corner stays fixed; moving the end past the
            // start flips the rectangle through MakeRect.
            _endPoint = new Point(_endPoint.X + dx, _endPoint.Y + dy);
            UpdateSelection(_startPoint, _endPoint);
            e.Handled = true;
        }
    }

    // ── 선택 영역 업데이트 ──────────────────────────────────────────────────

    private void UpdateSelection(Point a, Point b)
    {
        var r = MakeRect(a, b);

        WpfCanvas.SetLeft(SelectionBorder, r.X);
        WpfCanvas.SetTop(SelectionBorder,  r.Y);
        SelectionBorder.Width  = r.Width;
        SelectionBorder.Height = r.Height;

        // The overlays tile the area around the selection: the top and bottom ones span the full
        // width, and the left and right ones only the selection's height. In a 1000 by 600 window
        // with r at 100,50 sized 200 by 100, top is 50 high, bottom is 450 high at Y 150, left is
        // 100 wide and right is 700 wide at X 300.
        OverlayTop.Width    = Width;
        OverlayTop.Height   = r.Y;

        OverlayBottom.Width = Width;
        OverlayBottom.Height = Height - r.Y - r.Height;
        WpfCanvas.SetTop(OverlayBottom, r.Y + r.Height);

        OverlayLeft.Width  = r.X;
        OverlayLeft.Height = r.Height;
        WpfCanvas.SetTop(OverlayLeft, r.Y);

        OverlayRight.Width = Width - r.X - r.Width;
        OverlayRight.Height = r.Height;
        WpfCanvas.SetLeft(OverlayRight, r.X + r.Width);
        WpfCanvas.SetTop(OverlayRight,  r.Y);

        // DPI 스케일 적용된 실제 픽셀 수 표시
        var dpi  = VisualTreeHelper.GetDpi(this);
        // At 150% scale a 200 by 100 unit selection is labelled "300 × 150".
        int wpx  = (int)(r.Width  * dpi.DpiScaleX);
        int hpx  = (int)(r.Height * dpi.DpiScaleY);
        SizeLabelText.Text = $"{wpx} × {hpx}";

        // The label sits 8 units right of and 4 below the selection's bottom-right corner.
        WpfCanvas.SetLeft(SizeLabel, r.X + r.Width + 8);
        WpfCanvas.SetTop(SizeLabel,  r.Y + r.Height + 4);
    }

    /// <summary>
    /// Normalises the two corners so a drag in any direction gives a non-negative width and height,
    /// and clips the rectangle to the window, so a drag or nudge past an edge stops at that edge.
    /// </summary>
    private Rect MakeRect(Point a, Point b)
        => Rect.Intersect(new Rect(
            Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
            Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)), new Rect(0, 0, Width, Height));
}
