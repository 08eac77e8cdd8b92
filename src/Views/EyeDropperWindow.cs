using System.Windows;
using System.Windows.Media;

namespace PrideVio.Views;

public class EyeDropperWindow : Window
{
    public EyeDropperWindow() => throw new NotImplementedException();

    public Color? PickedColor { get; private set; }
    public int PickX { get; private set; }
    public int PickY { get; private set; }
}
