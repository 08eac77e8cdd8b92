using System.Windows;

namespace PrideVio.Views;

public class LargeTypeWindow : Window
{
    public LargeTypeWindow(string text) => throw new NotImplementedException();
}
