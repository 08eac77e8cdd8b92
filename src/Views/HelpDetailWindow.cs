using System.Windows;

namespace PrideVio.Views;

public class HelpDetailWindow : Window
{
    public HelpDetailWindow(IEnumerable<HelpItemModel> items, int commandCount) => throw new NotImplementedException();
}
