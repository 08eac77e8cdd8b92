/*
 * Shows statistics from a view model the window creates itself, and reloads them when Refresh is
 * clicked.
 */
using System.Windows;
using PrideVio.ViewModels;

namespace PrideVio.Views;

public partial class StatisticsWindow : Window
{
    private readonly StatisticsViewModel _vm = new();

    public StatisticsWindow()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _vm.Refresh();
}
