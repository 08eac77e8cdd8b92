using System.ComponentModel;
using PrideVio.Core;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.ViewModels;

public class LauncherViewModel : INotifyPropertyChanged
{
    public LauncherViewModel(CommandResolver resolver, SettingsService settings) => throw new NotImplementedException();

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CloseRequested;
    public event EventHandler<string>? NotificationRequested;

    public string InputText { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public LauncherItem? SelectedItem { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool IsActionMode => throw new NotImplementedException();
    public int MergeCount => throw new NotImplementedException();
    public string WindowPosition => throw new NotImplementedException();
    public string ThemeSetting => throw new NotImplementedException();
    public CustomThemeColors? CustomThemeColors => throw new NotImplementedException();

    public void OnShown() => throw new NotImplementedException();
    public void SelectNext() => throw new NotImplementedException();
    public void SelectPrev() => throw new NotImplementedException();
    public Task ExecuteSelectedAsync() => throw new NotImplementedException();
    public bool CanEnterActionMode() => throw new NotImplementedException();
    public void EnterActionMode(LauncherItem? item) => throw new NotImplementedException();
    public void ExitActionMode() => throw new NotImplementedException();
    public void ToggleMergeItem(LauncherItem? item) => throw new NotImplementedException();
    public void ExecuteMerge() => throw new NotImplementedException();
    public string? GetLargeTypeText() => throw new NotImplementedException();
}
