/*
 * Drives the launcher window through a small set of flows. Each InputText change cancels the
 * previous search and starts CommandResolver.ResolveAsync, whose results replace Results with the
 * first one selected. For an item holding an existing IndexEntry path, EnterActionMode stashes the
 * current list and shows four file actions; ExitActionMode restores the stash, and typing discards
 * it. ExecuteSelectedAsync raises CloseRequested and then either runs the file action itself or
 * hands the item to the resolver. ToggleMergeItem collects text clipboard entries, which
 * ExecuteMerge joins line by line and copies.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using PrideVio.Core;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.ViewModels;

/// <summary>
/// 런처 창의 입력, 결과 목록, 선택, 파일 액션 모드와 클립보드 합치기를 다룹니다.
/// </summary>
public class LauncherViewModel : INotifyPropertyChanged
{
    private readonly CommandResolver _resolver;
    private readonly SettingsService _settings;
    /// <summary>
    /// Holds only the latest search's source; replacing it after Cancel lets the older search see
    /// its token cancelled and discard its result.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private string _inputText = "";
    private LauncherItem? _selectedItem;
    private bool _isActionMode;
    // Results and selection from before action mode, brought back by ExitActionMode.
    private List<LauncherItem>? _savedResults;
    private LauncherItem? _savedSelection;
    // Clipboard entries marked for merging, in the order marked.
    private readonly List<ClipboardEntry> _mergeEntries = new();

    public LauncherViewModel(CommandResolver resolver, SettingsService settings)
    {
        _resolver = resolver;
        _settings = settings;
        // 설정 저장 후 투명도 바인딩 갱신
        settings.SettingsChanged += (_, _) => OnPropertyChanged(nameof(Opacity));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CloseRequested;
    public event EventHandler<string>? NotificationRequested;

    public ObservableCollection<LauncherItem> Results { get; } = new();

    /// <summary>
    /// Each change cancels the search still running for the previous text and resolves the new one.
    /// </summary>
    public string InputText
    {
        get => _inputText;
        set
        {
            // Null becomes "". Typing leaves action mode without restoring the stashed list,
            // because the new search's results replace it.
            _inputText = value ?? "";
            OnPropertyChanged();
            _isActionMode = false;
            _savedResults = null;
            OnPropertyChanged(nameof(IsActionMode));

            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
            // The task is not awaited; resolver errors and cancellation are handled inside
            // SearchAsync.
            _ = SearchAsync(_inputText, _searchCts.Token);
        }
    }

    public LauncherItem? SelectedItem
    {
        get => _selectedItem;
        set { _selectedItem = value; OnPropertyChanged(); }
    }

    public bool IsActionMode => _isActionMode;
    public int MergeCount => _mergeEntries.Count;

    public string WindowPosition => _settings.Settings.Launcher.Position;
    public string ThemeSetting => _settings.Settings.Launcher.Theme;
    public CustomThemeColors? CustomThemeColors => _settings.Settings.Launcher.CustomTheme;
    public double Opacity => _settings.Settings.Launcher.Opacity;

    /// <summary>
    /// On cancellation it returns before touching Results, so the previous list stays until a newer
    /// search finishes.
    /// </summary>
    private async Task SearchAsync(string text, CancellationToken ct)
    {
        List<LauncherItem> items;
        try
        {
            items = (await _resolver.ResolveAsync(text, ct)).ToList();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            LogService.Error($"검색 실패: {ex.Message}");
            items = [];
        }
        // A newer text has started its own search; this result is stale.
        if (ct.IsCancellationRequested) return;

        // Blank text with no results leaves the list empty; otherwise a single no_results item
        // echoes the text as its subtitle.
        if (items.Count == 0 && !string.IsNullOrWhiteSpace(text))
            items.Add(new LauncherItem(L10n.Get("no_results"), text, IconGlyph: "\uE946"));
        // Selects the first item, or null when the list is empty.
        ShowResults(items, items.FirstOrDefault());
    }

    private void ShowResults(IEnumerable<LauncherItem> items, LauncherItem? selected)
    {
        Results.Clear();
        foreach (var item in items) Results.Add(item);
        SelectedItem = selected;
    }

    public void OnShown()
    {
        // Restores the stashed list if the window was left in action mode, and drops any merge
        // marks from the last showing.
        ExitActionMode();
        _mergeEntries.Clear();
        OnPropertyChanged(nameof(MergeCount));
    }

    // 목록 끝에서는 멈춤
    public void SelectNext()
    {
        // With nothing selected the index starts at -1, so the next item is index 0. IndexOf uses
        // record equality, so among equal items the first one's position counts.
        var i = SelectedItem is null ? -1 : Results.IndexOf(SelectedItem);
        if (i + 1 < Results.Count) SelectedItem = Results[i + 1];
    }

    public void SelectPrev()
    {
        var i = SelectedItem is null ? -1 : Results.IndexOf(SelectedItem);
        // At index 0 or with no selection nothing changes; the list does not wrap.
        if (i > 0) SelectedItem = Results[i - 1];
    }

    /// <summary>
    /// CloseRequested comes first so the launcher hides before the item runs, and a capture, snap
    /// or paste reaches the window the user came from.
    /// </summary>
    public async Task ExecuteSelectedAsync()
    {
        var item = SelectedItem;
        if (item is null) return;
        CloseRequested?.Invoke(this, EventArgs.Empty);

        // FileActionData only runs locally in action mode; any other item, or any item outside
        // action mode, goes to the resolver.
        if (_isActionMode && item.Data is FileActionData action)
        {
            RunFileAction(action);
            return;
        }
        // Execution is not tied to a search token, so later typing cannot cancel it.
        await _resolver.ExecuteAsync(item, CancellationToken.None);
    }

    // ── 파일 액션 모드 ──

    public bool CanEnterActionMode()
        => SelectedItem?.Data is IndexEntry entry && PathExists(Environment.ExpandEnvironmentVariables(entry.Path));

    private static bool PathExists(string path) => File.Exists(path) || Directory.Exists(path);

    public void EnterActionMode(LauncherItem? item)
    {
        if (item?.Data is not IndexEntry entry) return;
        // Environment variables in the stored path, such as %USERPROFILE%, are expanded before the
        // actions are built.
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        var crumb = $"{L10n.Get("action_breadcrumb")}  ›  {item.Title}";

        // The list is stashed only on the first entry, so entering again while already in action
        // mode keeps the original list rather than the action list.
        if (!_isActionMode)
        {
            // A snapshot is needed because ShowResults clears Results.
            _savedResults = Results.ToList();
            _savedSelection = SelectedItem;
        }
        _isActionMode = true;
        OnPropertyChanged(nameof(IsActionMode));

        LauncherItem Action(string title, FileAction action, string glyph)
            => new(title, crumb, Data: new FileActionData(path, action), IconGlyph: glyph);
        var actions = new[]
        {
            Action("경로 복사", FileAction.CopyPath, "\uE8C8"),
            Action("탐색기에서 열기", FileAction.OpenFolder, "\uE838"),
            Action("관리자 권한으로 실행", FileAction.RunAsAdmin, "\uE7EF"),
            Action("터미널 열기", FileAction.OpenTerminal, "\uE756"),
        };
        // Copy path is preselected.
        ShowResults(actions, actions[0]);
    }

    public void ExitActionMode()
    {
        // Without this guard, showing the window outside action mode would redisplay the stashed
        // list.
        if (!_isActionMode) return;
        _isActionMode = false;
        OnPropertyChanged(nameof(IsActionMode));
        if (_savedResults is not null) ShowResults(_savedResults, _savedSelection);
        _savedResults = null;
    }

    private void RunFileAction(FileActionData action)
    {
        try
        {
            if (action.Action == FileAction.CopyPath) CopyToClipboard(action.Path);
            else StartFileAction(action);
        }
        catch (Exception ex)
        {
            LogService.Error($"파일 액션 실패 ({action.Action}): {ex.Message}");
        }
    }

    private static void StartFileAction(FileActionData action)
    {
        // A directory is its own folder, a file uses its parent, and a path with no parent falls
        // back to itself; only the terminal action uses this folder.
        var folder = Directory.Exists(action.Path) ? action.Path : Path.GetDirectoryName(action.Path) ?? action.Path;
        // OpenFolder highlights the entry in Explorer, RunAsAdmin starts it with the runas verb,
        // and any other action opens cmd in the folder.
        var psi = action.Action switch
        {
            FileAction.OpenFolder => new ProcessStartInfo("explorer.exe", $"/select,\"{action.Path}\""),
            FileAction.RunAsAdmin => new ProcessStartInfo(action.Path) { Verb = "runas" },
            _                     => new ProcessStartInfo("cmd.exe") { WorkingDirectory = folder },
        };
        // Shell execution is required for the runas verb to take effect.
        psi.UseShellExecute = true;
        Process.Start(psi);
    }

    private static void CopyToClipboard(string text)
    {
        try { System.Windows.Clipboard.SetText(text); }
        catch (Exception ex) { LogService.Warn($"클립보드 복사 실패: {ex.Message}"); }
    }

    // ── 클립보드 합치기 (# 모드) ──

    public void ToggleMergeItem(LauncherItem? item)
    {
        // Image entries have empty Text. IsText and the record's equality read the WPF image, so
        // entries are told apart by Text and by reference.
        if (item?.Data is not ClipboardEntry entry || entry.Text.Length == 0) return;
        // Marking an entry again unmarks it, so the merge order follows the latest marks.
        var marked = _mergeEntries.FindIndex(e => ReferenceEquals(e, entry));
        if (marked >= 0) _mergeEntries.RemoveAt(marked);
        else _mergeEntries.Add(entry);
        OnPropertyChanged(nameof(MergeCount));
    }

    /// <summary>
    /// The merged text goes on the clipboard without suppressing the history, so it is recorded
    /// there as a new entry.
    /// </summary>
    public void ExecuteMerge()
    {
        if (_mergeEntries.Count == 0) return;
        // The count is taken before Clear so the notification can report it.
        var count = _mergeEntries.Count;
        // Texts are joined in marking order, so "a" then "b" becomes "a", a newline, then "b".
        CopyToClipboard(string.Join(Environment.NewLine, _mergeEntries.Select(e => e.Text)));
        _mergeEntries.Clear();
        OnPropertyChanged(nameof(MergeCount));
        CloseRequested?.Invoke(this, EventArgs.Empty);
        NotificationRequested?.Invoke(this, $"{count}개 항목을 합쳐 클립보드에 복사했습니다");
    }

    /// <summary>
    /// String Data, such as a system-info copy value, is preferred over the title; the result is
    /// null when nothing is selected.
    /// </summary>
    public string? GetLargeTypeText() => SelectedItem?.Data as string ?? SelectedItem?.Title;

    /// <summary>
    /// CallerMemberName fills in the property name when this is called from a setter.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
