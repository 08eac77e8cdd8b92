/*
 * Bindable row for one snippet: Key, Name and Content raise PropertyChanged on every set, and
 * Preview builds a one-line excerpt from Content on each read.
 */
using System.Windows;
using System.Windows.Input;
using PrideVio.Services;

namespace PrideVio.ViewModels;

public class SnippetRowModel : System.ComponentModel.INotifyPropertyChanged
{
    private string _key = "";
    public string Key { get => _key; set { _key = value; OnPropertyChanged(nameof(Key)); } }

    private string _name = "";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }

    private string _content = "";
    public string Content { get => _content; set { _content = value; OnPropertyChanged(nameof(Content)); } }

    public string Preview
    {
        get
        {
            // Over 50 characters keeps the first 47 plus an ellipsis, so 60 characters show as 48;
            // at 50 or fewer the whole text shows, with each \n turned into a space.
            return Content.Length > 50 ? Content[..47].Replace("\n", " ") + "…" : Content.Replace("\n", " ");
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new(n));
}
