/*
 * Lists help commands grouped by category under a header showing the command count, and closes on
 * Esc.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace PrideVio.Views;

public partial class HelpDetailWindow : Window
{
    public HelpDetailWindow(IEnumerable<HelpItemModel> items, int commandCount)
    {
        InitializeComponent();
        // The header count is passed in separately and is not derived from items.
        HeaderText.Text = $"총 {commandCount}개 명령어";
        // Grouped by Category in the order the categories first appear.
        ((CollectionViewSource)Resources["GroupedItems"]).Source = items.ToList();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
