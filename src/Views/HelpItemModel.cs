/*
 * Holds one help row's bindable values; strings default to empty and the brush to gray, so unset
 * fields still bind.
 */
using System.Windows.Media;

namespace PrideVio.Views;

/// <summary>도움말 개요 창의 명령어 한 줄</summary>
public class HelpItemModel
{
    public string Category { get; set; } = "";
    public string Command { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Example { get; set; } = "";
    public string Symbol { get; set; } = "";
    public SolidColorBrush ColorBrush { get; set; } = Brushes.Gray;
}
