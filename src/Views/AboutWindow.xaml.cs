/*
 * Shows the application's version as three parts, such as 1.2.3, and closes on its button.
 */
using System.Reflection;
using System.Windows;

namespace PrideVio.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = $"버전 {Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
