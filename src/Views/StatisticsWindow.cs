using System.Windows;

namespace PrideVio.Views;

public class StatisticsWindow : Window
{
    public StatisticsWindow() => throw new NotImplementedException();
}
