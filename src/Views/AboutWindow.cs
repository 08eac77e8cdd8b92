using System.Windows;

namespace PrideVio.Views;

public class AboutWindow : Window
{
    public AboutWindow() => throw new NotImplementedException();
}
