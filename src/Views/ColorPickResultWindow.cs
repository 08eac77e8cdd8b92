using System.Windows;
using System.Windows.Media;

namespace PrideVio.Views;

public class ColorPickResultWindow : Window
{
    public ColorPickResultWindow(Color color, int x, int y) => throw new NotImplementedException();
}
