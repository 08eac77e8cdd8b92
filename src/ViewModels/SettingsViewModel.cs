/*
 * Loads a copy of SettingsService.Settings into private fields when constructed, exposes them as
 * bindable properties that raise PropertyChanged, and writes them all back in Save, which then
 * persists through the service and raises SaveCompleted. Until Save runs, edits stay in this view
 * model and its collections, not in the settings object. Alias entries are split by Type: "batch"
 * entries go to BatchCommands, "app", "url" and "folder" entries go to AppShortcuts, and Save
 * merges both back with every other alias type kept as it was. Custom theme colours are edited as
 * ColorRows, which Save maps onto CustomThemeColors by property name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Forms;
using PrideVio.Services;
using PrideVio.Models;

namespace PrideVio.ViewModels;

public class SettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Read once in the constructor for initial values; Save writes into the same Settings object
    /// and then calls the service's Save.
    /// </summary>
    private readonly SettingsService _service;

    // ── 일반 ──────────────────────────────────────────────
    private string _hotkey;
    /// <summary>
    /// Like every setter here, it raises PropertyChanged on each assignment without comparing
    /// against the old value.
    /// </summary>
    public string Hotkey { get => _hotkey; set { _hotkey = value; OnPropertyChanged(); } }

    private int _maxResults;
    public int MaxResults { get => _maxResults; set { _maxResults = value; OnPropertyChanged(); } }

    private double _opacity;
    /// <summary>
    /// OpacityPercent has no backing field or setter, so the Opacity setter must notify it too or a
    /// bound percent label would go stale.
    /// </summary>
    public double Opacity { get => _opacity; set { _opacity = value; OnPropertyChanged(); OnPropertyChanged(nameof(OpacityPercent)); } }
    /// <summary>
    /// Opacity is a fraction; for example 0.876 becomes 87.6 and rounds to 88.
    /// </summary>
    public int OpacityPercent => (int)Math.Round(_opacity * 100);

    private string _selectedThemeKey;
    public string SelectedThemeKey
    {
        get => _selectedThemeKey;
        set
        {
            // IsCustomTheme depends on this key, so it is notified here. The loop then marks only
            // the card whose Key matches exactly; a key matching no card leaves every card
            // unselected.
            _selectedThemeKey = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsCustomTheme));
            foreach (var t in ThemeCards) t.IsSelected = t.Key == value;
        }
    }
    /// <summary>
    /// Turns true only for the "custom" card's key; the comparison is case-sensitive.
    /// </summary>
    public bool IsCustomTheme => _selectedThemeKey == "custom";

    private string _launcherPosition;
    public string LauncherPosition { get => _launcherPosition; set { _launcherPosition = value; OnPropertyChanged(); } }

    private string _webSearchEngine;
    public string WebSearchEngine { get => _webSearchEngine; set { _webSearchEngine = value; OnPropertyChanged(); } }

    private bool _snippetAutoExpand;
    public bool SnippetAutoExpand { get => _snippetAutoExpand; set { _snippetAutoExpand = value; OnPropertyChanged(); } }

    private string _language;
    public string Language { get => _language; set { _language = value; OnPropertyChanged(); } }

    /// <summary>
    /// Assigned once in the constructor with one row per editable custom-theme colour.
    /// </summary>
    public List<ColorRowModel> ColorRows { get; }
    public ObservableCollection<BatchCommandModel> BatchCommands { get; } = [];

    private string _newBatchKey = "";
    public string NewBatchKey { get => _newBatchKey; set { _newBatchKey = value; OnPropertyChanged(); } }

    private string _newBatchCommand = "";
    public string NewBatchCommand { get => _newBatchCommand; set { _newBatchCommand = value; OnPropertyChanged(); } }

    private bool _newBatchShowWindow;
    public bool NewBatchShowWindow { get => _newBatchShowWindow; set { _newBatchShowWindow = value; OnPropertyChanged(); } }

    /// <summary>
    /// Returns false, changing nothing, when key or command is blank or when the trimmed key
    /// already exists ignoring case. For example, an existing "Build" rejects " build ". On success
    /// it stores trimmed values and clears the input fields for the next entry.
    /// </summary>
    public bool AddBatchCommand()
    {
        if (string.IsNullOrWhiteSpace(_newBatchKey) || string.IsNullOrWhiteSpace(_newBatchCommand)) return false;
        if (BatchCommands.Any(b => b.Key.Equals(_newBatchKey.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
        BatchCommands.Add(new BatchCommandModel { Key = _newBatchKey.Trim(), Command = _newBatchCommand.Trim(), ShowWindow = _newBatchShowWindow });
        NewBatchKey = ""; NewBatchCommand = ""; NewBatchShowWindow = false;
        return true;
    }

    /// <summary>
    /// Removal relies on the collection's equality; passing an item not in the list changes
    /// nothing.
    /// </summary>
    public void RemoveBatchCommand(BatchCommandModel cmd) => BatchCommands.Remove(cmd);

    // ── 앱 바로가기 ───────────────────────────────────────
    public ObservableCollection<AppShortcutModel> AppShortcuts { get; } = [];

    // 새 항목 입력
    private string _newKey = "";
    public string NewKey { get => _newKey; set { _newKey = value; OnPropertyChanged(); } }

    private string _newDescription = "";
    public string NewDescription { get => _newDescription; set { _newDescription = value; OnPropertyChanged(); } }

    private string _newTarget = "";
    public string NewTarget { get => _newTarget; set { _newTarget = value; OnPropertyChanged(); } }

    /// <summary>
    /// "app" is both the starting type and the value AddShortcut resets to after each add.
    /// </summary>
    private string _newType = "app";
    public string NewType { get => _newType; set { _newType = value; OnPropertyChanged(); } }

    // ── 테마 ──────────────────────────────────────────────
    private int _customWindowCornerRadius = 20;
    /// <summary>
    /// Clamped to 0–30, so 45 stores 30 and -3 stores 0. The constructor writes the field directly
    /// and skips this clamp.
    /// </summary>
    public int CustomWindowCornerRadius { get => _customWindowCornerRadius; set { _customWindowCornerRadius = Math.Clamp(value, 0, 30); OnPropertyChanged(); } }

    private int _customItemCornerRadius = 10;
    /// <summary>
    /// Clamped to 0–20; loaded values bypass this through the constructor's direct field
    /// assignment.
    /// </summary>
    public int CustomItemCornerRadius { get => _customItemCornerRadius; set { _customItemCornerRadius = Math.Clamp(value, 0, 20); OnPropertyChanged(); } }

    /// <summary>
    /// Raised by SelectTheme, and by PickColor only while the custom theme is selected; it carries
    /// no data, so handlers read the new state from this view model.
    /// </summary>
    public event EventHandler? ThemePreviewRequested;
    /// <summary>
    /// Raised at the end of Save, after the service has persisted the settings.
    /// </summary>
    public event EventHandler? SaveCompleted;

    /// <summary>
    /// Keys are lowercase and are compared with SelectedThemeKey, which the constructor lowercases
    /// when loading; the "custom" key is what makes IsCustomTheme true.
    /// </summary>
    public List<ThemeCardModel> ThemeCards { get; } =
    [
        new() { Key="system",        Name="시스템",    PreviewBackground="#1E1E1E", PreviewText="#FFFFFF", PreviewSubText="#888888", PreviewAccent="#0078D4", PreviewItem="#2D2D2D", PreviewBorder="#3D3D3D" },
        new() { Key="dark",          Name="Dark",      PreviewBackground="#1A1B2E", PreviewText="#F0F0FF", PreviewSubText="#7A7D9C", PreviewAccent="#4B5EFC", PreviewItem="#252637", PreviewBorder="#2E2F4A" },
        new() { Key="light",         Name="Light",     PreviewBackground="#FAFAFA", PreviewText="#1A1B2E", PreviewSubText="#666680", PreviewAccent="#4B5EFC", PreviewItem="#F0F0F8", PreviewBorder="#E0E0F0" },
        new() { Key="oled",          Name="OLED",      PreviewBackground="#000000", PreviewText="#FFFFFF", PreviewSubText="#888899", PreviewAccent="#5C6EFF", PreviewItem="#0A0A14", PreviewBorder="#1A1A2E" },
        new() { Key="nord",          Name="Nord",      PreviewBackground="#2E3440", PreviewText="#ECEFF4", PreviewSubText="#D8DEE9", PreviewAccent="#88C0D0", PreviewItem="#3B4252", PreviewBorder="#434C5E" },
        new() { Key="monokai",       Name="Monokai",   PreviewBackground="#272822", PreviewText="#F8F8F2", PreviewSubText="#75715E", PreviewAccent="#A6E22E", PreviewItem="#3E3D32", PreviewBorder="#49483E" },
        new() { Key="catppuccin",    Name="Catppuccin",PreviewBackground="#1E1E2E", PreviewText="#CDD6F4", PreviewSubText="#A6ADC8", PreviewAccent="#CBA6F7", PreviewItem="#313244", PreviewBorder="#45475A" },
        new() { Key="sepia",         Name="Sepia",     PreviewBackground="#F5EFE0", PreviewText="#3C2F1A", PreviewSubText="#7A6040", PreviewAccent="#C0822A", PreviewItem="#EDE6D6", PreviewBorder="#D8CCBA" },
        new() { Key="alfred",        Name="Indigo",    PreviewBackground="#26273B", PreviewText="#EEEEFF", PreviewSubText="#8888BB", PreviewAccent="#8877EE", PreviewItem="#3B3D60", PreviewBorder="#40416A" },
        new() { Key="alfredlight",   Name="Frost",     PreviewBackground="#FFFFFF", PreviewText="#1A1A2E", PreviewSubText="#9090AA", PreviewAccent="#5555EE", PreviewItem="#E8E9FF", PreviewBorder="#DCDCEE" },
        new() { Key="custom",        Name="커스텀",    PreviewBackground="#1A1B2E", PreviewText="#F0F0FF", PreviewSubText="#7A7D9C", PreviewAccent="#4B5EFC", PreviewItem="#252637", PreviewBorder="#2E2F4A" },
    ];

    /// <summary>
    /// Input fields for AddSnippet, cleared after a successful add.
    /// </summary>
    private string _newSnippetKey = "";
    public string NewSnippetKey { get => _newSnippetKey; set { _newSnippetKey = value; OnPropertyChanged(); } }

    private string _newSnippetName = "";
    public string NewSnippetName { get => _newSnippetName; set { _newSnippetName = value; OnPropertyChanged(); } }

    private string _newSnippetContent = "";
    public string NewSnippetContent { get => _newSnippetContent; set { _newSnippetContent = value; OnPropertyChanged(); } }

    /// <summary>
    /// Both lists are filled from settings in the constructor and copied back into new lists in
    /// Save.
    /// </summary>
    public ObservableCollection<string>            IndexPaths  { get; } = [];
    public ObservableCollection<SnippetRowModel>   Snippets    { get; } = [];

    // ── 화면 캡처 ─────────────────────────────────────────
    private string _capPrefix = "cap";
    public string CapPrefix { get => _capPrefix; set { _capPrefix = value; OnPropertyChanged(); } }
    /// <summary>
    /// Restores the same "cap" default that the constructor and Save fall back to when the prefix
    /// is blank.
    /// </summary>
    public void ResetCapPrefix() => CapPrefix = "cap";

    private bool _capGlobalHotkeyEnabled = false;
    public bool CapGlobalHotkeyEnabled { get => _capGlobalHotkeyEnabled; set { _capGlobalHotkeyEnabled = value; OnPropertyChanged(); } }

    private string _capGlobalHotkey = "PrintScreen";
    public string CapGlobalHotkey { get => _capGlobalHotkey; set { _capGlobalHotkey = value; OnPropertyChanged(); } }

    private string _capGlobalMode = "screen";
    public string CapGlobalMode { get => _capGlobalMode; set { _capGlobalMode = value; OnPropertyChanged(); } }

    private int _capScrollDelayMs = 120;
    /// <summary>
    /// The string mirror below reads this field, so it is notified along with the number.
    /// </summary>
    public int CapScrollDelayMs { get => _capScrollDelayMs; set { _capScrollDelayMs = value; OnPropertyChanged(); OnPropertyChanged(nameof(CapScrollDelayMsStr)); } }
    /// <summary>
    /// Text-box bridge for the delay: "150" sets 150, while unparsable text such as "15a" is
    /// ignored and the last valid value stays. No range check happens here; Save raises values
    /// below 50.
    /// </summary>
    public string CapScrollDelayMsStr
    {
        get => _capScrollDelayMs.ToString();
        set { if (int.TryParse(value, out int v)) CapScrollDelayMs = v; }
    }
    /// <summary>
    /// Resets hotkey and mode together but leaves CapGlobalHotkeyEnabled unchanged.
    /// </summary>
    public void ResetCapGlobalHotkey() { CapGlobalHotkey = "PrintScreen"; CapGlobalMode = "screen"; }

    // ── 리마인더 ──────────────────────────────────────────
    private bool   _reminderEnabled         = false;
    /// <summary>
    /// These defaults only hold until the constructor overwrites them from settings.
    /// </summary>
    private string _reminderCorner          = "bottom-right";
    private int    _reminderIntervalMinutes = 60;
    private int    _reminderDisplaySeconds  = 10;

    public bool ReminderEnabled         { get => _reminderEnabled;         set { _reminderEnabled = value;         OnPropertyChanged(); } }
    public string ReminderCorner        { get => _reminderCorner;          set { _reminderCorner = value;          OnPropertyChanged(); } }
    public int ReminderIntervalMinutes  { get => _reminderIntervalMinutes; set { _reminderIntervalMinutes = value; OnPropertyChanged(); } }
    public int ReminderDisplaySeconds   { get => _reminderDisplaySeconds;  set { _reminderDisplaySeconds = value;  OnPropertyChanged(); } }

    // ── 클립보드 히스토리 ──────────────────────────────────
    private bool _clipboardEnabled = true;
    /// <summary>
    /// Stored and saved as entered, with no limit applied to MaxItems here.
    /// </summary>
    private int  _clipboardMaxItems = 50;
    public bool ClipboardEnabled  { get => _clipboardEnabled;  set { _clipboardEnabled  = value; OnPropertyChanged(); } }
    public int  ClipboardMaxItems { get => _clipboardMaxItems; set { _clipboardMaxItems = value; OnPropertyChanged(); } }

    // ── 시스템 명령어 ──────────────────────────────────────
    private bool _sysShowLock = true;
    /// <summary>
    /// One visibility flag per system command, each copied from SystemCommands and written back in
    /// Save.
    /// </summary>
    private bool _sysShowSleep = true;
    private bool _sysShowRestart = true;
    private bool _sysShowShutdown = true;
    private bool _sysShowHibernate = true;
    private bool _sysShowLogout = true;
    private bool _sysShowRecycleBin = true;

    public bool SysShowLock      { get => _sysShowLock;      set { _sysShowLock = value;      OnPropertyChanged(); } }
    public bool SysShowSleep     { get => _sysShowSleep;     set { _sysShowSleep = value;     OnPropertyChanged(); } }
    public bool SysShowRestart   { get => _sysShowRestart;   set { _sysShowRestart = value;   OnPropertyChanged(); } }
    public bool SysShowShutdown  { get => _sysShowShutdown;  set { _sysShowShutdown = value;  OnPropertyChanged(); } }
    public bool SysShowHibernate { get => _sysShowHibernate; set { _sysShowHibernate = value; OnPropertyChanged(); } }
    public bool SysShowLogout    { get => _sysShowLogout;    set { _sysShowLogout = value;    OnPropertyChanged(); } }
    public bool SysShowRecycleBin{ get => _sysShowRecycleBin;set { _sysShowRecycleBin = value;OnPropertyChanged(); } }

    /// <summary>
    /// Each holds a comma-separated alias list for one system command. FormatAliases builds it, and
    /// ParseAliases splits it back in Save.
    /// </summary>
    private string _aliasLock = "";
    private string _aliasSleep = "";
    private string _aliasRestart = "";
    private string _aliasShutdown = "";
    private string _aliasHibernate = "";
    private string _aliasLogout = "";
    private string _aliasRecycle = "";

    public string AliasLock      { get => _aliasLock;      set { _aliasLock = value;      OnPropertyChanged(); } }
    public string AliasSleep     { get => _aliasSleep;     set { _aliasSleep = value;     OnPropertyChanged(); } }
    public string AliasRestart   { get => _aliasRestart;   set { _aliasRestart = value;   OnPropertyChanged(); } }
    public string AliasShutdown  { get => _aliasShutdown;  set { _aliasShutdown = value;  OnPropertyChanged(); } }
    public string AliasHibernate { get => _aliasHibernate; set { _aliasHibernate = value; OnPropertyChanged(); } }
    public string AliasLogout    { get => _aliasLogout;    set { _aliasLogout = value;    OnPropertyChanged(); } }
    public string AliasRecycle   { get => _aliasRecycle;   set { _aliasRecycle = value;   OnPropertyChanged(); } }

    /// <summary>
    /// An empty string parses to no aliases, so after Save these commands get no entry in
    /// CommandAliases.
    /// </summary>
    public void ResetSystemCommandAliases()
    {
        AliasLock = "";
        AliasSleep = "";
        AliasRestart = "";
        AliasShutdown = "";
        AliasHibernate = "";
        AliasLogout = "";
        AliasRecycle = "";
    }

    /// <summary>
    /// Writes backing fields directly instead of going through the properties, so no
    /// PropertyChanged fires and setter side effects, such as clamping and card selection, do not
    /// run.
    /// </summary>
    public SettingsViewModel(SettingsService service)
    {
        _service = service;
        var s = service.Settings;
        _hotkey                = s.Hotkey;
        _maxResults            = s.Launcher.MaxResults;
        _opacity               = s.Launcher.Opacity;
        // A null theme falls back to "system". Lowercasing lets a stored "Dark" match the "dark"
        // card.
        _selectedThemeKey      = (s.Launcher.Theme ?? "system").ToLowerInvariant();
        _launcherPosition      = s.Launcher.Position;
        _webSearchEngine       = s.Launcher.WebSearchEngine;
        _snippetAutoExpand     = s.Launcher.SnippetAutoExpand;
        _language              = s.Launcher.Language;
        // Needed because assigning the field skipped the SelectedThemeKey setter, which would
        // normally update the cards.
        foreach (var card in ThemeCards) card.IsSelected = card.Key == _selectedThemeKey;
        _reminderEnabled         = s.Reminder.Enabled;
        _reminderCorner          = s.Reminder.Corner;
        _reminderIntervalMinutes = s.Reminder.IntervalMinutes;
        _reminderDisplaySeconds  = s.Reminder.DisplaySeconds;
        // Blank stored values fall back to the same defaults the reset methods use.
        _capPrefix               = string.IsNullOrWhiteSpace(s.ScreenCapture.Prefix) ? "cap" : s.ScreenCapture.Prefix;
        _capGlobalHotkeyEnabled  = s.ScreenCapture.GlobalHotkeyEnabled;
        _capGlobalHotkey         = string.IsNullOrWhiteSpace(s.ScreenCapture.GlobalHotkey) ? "PrintScreen" : s.ScreenCapture.GlobalHotkey;
        _capGlobalMode           = string.IsNullOrWhiteSpace(s.ScreenCapture.GlobalHotkeyMode) ? "screen" : s.ScreenCapture.GlobalHotkeyMode;
        // A zero or negative stored delay falls back to 120 ms.
        _capScrollDelayMs        = s.ScreenCapture.ScrollDelayMs > 0 ? s.ScreenCapture.ScrollDelayMs : 120;
        
        _clipboardEnabled        = s.ClipboardHistory.Enabled;
        _clipboardMaxItems      = s.ClipboardHistory.MaxItems;

        var sc = s.SystemCommands;
        _sysShowLock = sc.ShowLock;
        _sysShowSleep = sc.ShowSleep;
        _sysShowRestart = sc.ShowRestart;
        _sysShowShutdown = sc.ShowShutdown;
        _sysShowHibernate = sc.ShowHibernate;
        _sysShowLogout = sc.ShowLogout;
        _sysShowRecycleBin = sc.ShowRecycleBin;
        var aliases = sc.CommandAliases;
        // A command missing from the dictionary yields ""; ["lk", "l"] yields "lk, l".
        _aliasLock = FormatAliases(aliases, "lock");
        _aliasSleep = FormatAliases(aliases, "sleep");
        _aliasRestart = FormatAliases(aliases, "restart");
        _aliasShutdown = FormatAliases(aliases, "shutdown");
        _aliasHibernate = FormatAliases(aliases, "hibernate");
        _aliasLogout = FormatAliases(aliases, "logout");
        _aliasRecycle = FormatAliases(aliases, "recycle");

        // Items are copied into these collections, so adding or removing here leaves the settings
        // lists unchanged until Save.
        foreach (var p in s.IndexPaths) IndexPaths.Add(p);
        foreach (var sn in s.Snippets)  Snippets.Add(new SnippetRowModel { Key = sn.Key, Name = sn.Name, Content = sn.Content });
        // Only entries whose Type is exactly "batch" are loaded here; Target becomes Command.
        foreach (var b in s.Aliases.Where(a => a.Type == "batch"))
            BatchCommands.Add(new BatchCommandModel { Key = b.Key, Command = b.Target, ShowWindow = b.ShowWindow });
        // Alias types other than these three and "batch" are not loaded, yet Save keeps them. A
        // null Description becomes "".
        foreach (var entry in s.Aliases.Where(a => a.Type is "app" or "url" or "folder"))
            AppShortcuts.Add(new AppShortcutModel
            {
                Key         = entry.Key,
                Description = entry.Description ?? "",
                Target      = entry.Target,
                Type        = entry.Type,
            });

        // A missing custom theme is replaced by fresh defaults but not attached to settings; Save
        // attaches one.
        var ct = s.Launcher.CustomTheme ?? new CustomThemeColors();
        // Each row holds a label, a property name taken with nameof, and the current hex. Save
        // resolves that name by reflection, so it must stay a string property of
        // CustomThemeColors.
        ColorRows = [
            new("런처 배경",         nameof(CustomThemeColors.LauncherBackground), ct.LauncherBackground),
            new("항목 배경",         nameof(CustomThemeColors.ItemBackground),     ct.ItemBackground),
            new("선택 항목 배경",    nameof(CustomThemeColors.ItemSelectedBackground), ct.ItemSelectedBackground),
            new("호버 배경",         nameof(CustomThemeColors.ItemHoverBackground), ct.ItemHoverBackground),
            new("기본 텍스트",       nameof(CustomThemeColors.PrimaryText),         ct.PrimaryText),
            new("보조 텍스트",       nameof(CustomThemeColors.SecondaryText),       ct.SecondaryText),
            new("플레이스홀더",      nameof(CustomThemeColors.PlaceholderText),     ct.PlaceholderText),
            new("강조색",            nameof(CustomThemeColors.AccentColor),         ct.AccentColor),
            new("구분선",            nameof(CustomThemeColors.SeparatorColor),      ct.SeparatorColor),
            new("힌트 배경",         nameof(CustomThemeColors.HintBackground),      ct.HintBackground),
            new("힌트 텍스트",       nameof(CustomThemeColors.HintText),            ct.HintText),
            new("테두리",            nameof(CustomThemeColors.BorderColor),         ct.BorderColor),
            new("스크롤바",          nameof(CustomThemeColors.ScrollbarThumb),      ct.ScrollbarThumb),
            new("그림자",            nameof(CustomThemeColors.ShadowColor),         ct.ShadowColor),
        ];
        // Assigned to the fields, so values outside the setters' clamp ranges are kept as loaded.
        _customWindowCornerRadius = ct.WindowCornerRadius;
        _customItemCornerRadius   = ct.ItemCornerRadius;
    }

    /// <summary>
    /// Trims, then ignores blank paths and paths already listed ignoring case; "C:\Docs " is
    /// skipped when "c:\docs" is present.
    /// </summary>
    public void AddIndexPath(string path)
    {
        var trimmed = path.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return;
        if (IndexPaths.Any(p => p.Equals(trimmed, StringComparison.OrdinalIgnoreCase))) return;
        IndexPaths.Add(trimmed);
    }
    /// <summary>
    /// Uses string equality, so the exact listed text must be passed.
    /// </summary>
    public void RemoveIndexPath(string path) => IndexPaths.Remove(path);
    /// <summary>
    /// Opens a modal folder picker. Cancelling adds nothing, and a chosen folder passes the same
    /// checks as AddIndexPath.
    /// </summary>
    public void BrowseIndexPath()
    {
        using var dlg = new FolderBrowserDialog { Description = "인덱스할 폴더 선택", UseDescriptionForTitle = true, ShowNewFolderButton = false };
        if (dlg.ShowDialog() == DialogResult.OK) AddIndexPath(dlg.SelectedPath);
    }

    /// <summary>
    /// Needs a key and a target, and a duplicate key ignoring case is rejected. Description may be
    /// blank, and Type is taken as set, not checked against the known types.
    /// </summary>
    public bool AddShortcut()
    {
        if (string.IsNullOrWhiteSpace(_newKey) || string.IsNullOrWhiteSpace(_newTarget)) return false;
        if (AppShortcuts.Any(s => s.Key.Equals(_newKey.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
        AppShortcuts.Add(new AppShortcutModel
        {
            Key         = _newKey.Trim(),
            Description = _newDescription.Trim(),
            Target      = _newTarget.Trim(),
            Type        = _newType,
        });
        NewKey = ""; NewDescription = ""; NewTarget = ""; NewType = "app";
        return true;
    }

    public void RemoveShortcut(AppShortcutModel shortcut) => AppShortcuts.Remove(shortcut);

    /// <summary>파일 탐색기 열기</summary>
    public void BrowseTarget()
    {
        // Fills the input fields only; AddShortcut must still be called to add the entry.
        using var dlg = new OpenFileDialog
        {
            Filter = "실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*",
            Title  = "앱 선택"
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        NewTarget = dlg.FileName;
        // A picked file always sets the type to "app". Description is filled only if still empty,
        // so "C:\Tools\notepad.exe" gives "notepad".
        NewType   = "app";
        if (string.IsNullOrWhiteSpace(NewDescription))
            NewDescription = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
    }

    /// <summary>
    /// The key is set first, which updates the card flags, so preview handlers see the new
    /// selection.
    /// </summary>
    public void SelectTheme(string key) { SelectedThemeKey = key; ThemePreviewRequested?.Invoke(this, EventArgs.Empty); }

    public void PickColor(ColorRowModel row)
    {
        // Seeds the dialog with the row's current colour. Text the WPF ColorConverter cannot parse
        // throws, the exception is swallowed, and the dialog opens at its default colour. Alpha is
        // dropped.
        using var dlg = new ColorDialog { FullOpen = true };
        try { var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(row.Hex); dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B); } catch { }
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // Writes uppercase "#RRGGBB"; R=255, G=128, B=0 gives "#FF8000".
        row.Hex = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
        // When another theme is selected the new colour is only kept for Save, with no preview.
        if (_selectedThemeKey == "custom") ThemePreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Copies every buffered value into the service's Settings object, then persists it, then
    /// raises SaveCompleted; handlers can rely on the data already being saved.
    /// </summary>
    public void Save()
    {
        var s = _service.Settings;
        s.Hotkey = _hotkey; s.Launcher.MaxResults = _maxResults; s.Launcher.Opacity = _opacity;
        s.Launcher.Theme = _selectedThemeKey; s.Launcher.Position = _launcherPosition;
        s.Launcher.WebSearchEngine = _webSearchEngine;
        s.Launcher.SnippetAutoExpand = _snippetAutoExpand;
        s.Launcher.Language = _language;
        // The chosen language is passed to L10n before the settings are persisted.
        L10n.SetLanguage(_language);
        // Snapshot copy, so later edits to IndexPaths do not reach the saved list.
        s.IndexPaths = [.. IndexPaths];

        // Creates and attaches a CustomTheme when settings have none, which the constructor did
        // not do.
        var ct = s.Launcher.CustomTheme ?? (s.Launcher.CustomTheme = new());
        foreach (var row in ColorRows)
            typeof(CustomThemeColors).GetProperty(row.Property)?.SetValue(ct, row.Hex);
        ct.WindowCornerRadius = _customWindowCornerRadius;
        ct.ItemCornerRadius = _customItemCornerRadius;

        // 앱바로가기(app/url/folder)와 배치(batch)는 각각 합산
        var others = s.Aliases.Where(a => a.Type is not ("app" or "url" or "folder" or "batch")).ToList();
        // A blank description is stored as null rather than as an empty string.
        var launchEntries = AppShortcuts.Select(sc => new AliasEntry
        {
            Key         = sc.Key,
            Type        = sc.Type,
            Target      = sc.Target,
            Description = string.IsNullOrWhiteSpace(sc.Description) ? null : sc.Description,
        });
        // Every batch entry is written with Type "batch" and its Command as Target, the reverse of
        // the constructor's mapping.
        var batchEntries = BatchCommands.Select(b => new AliasEntry
        {
            Key        = b.Key,
            Type       = "batch",
            Target     = b.Command,
            ShowWindow = b.ShowWindow,
        });
        // Resulting order: untouched alias types first, then shortcuts, then batch commands, each
        // in their current list order.
        s.Aliases = [.. others, .. launchEntries, .. batchEntries];
        // Snippets are rebuilt from the rows and replace the stored list entirely.
        s.Snippets = [.. Snippets.Select(sn => new SnippetEntry { Key = sn.Key, Name = sn.Name, Content = sn.Content })];
        s.Reminder.Enabled = _reminderEnabled;
        s.Reminder.Corner = _reminderCorner;
        s.Reminder.IntervalMinutes = _reminderIntervalMinutes;
        s.Reminder.DisplaySeconds = _reminderDisplaySeconds;
        // A blank prefix saves as "cap"; anything else is trimmed.
        s.ScreenCapture.Prefix = string.IsNullOrWhiteSpace(_capPrefix) ? "cap" : _capPrefix.Trim();
        s.ScreenCapture.GlobalHotkeyEnabled = _capGlobalHotkeyEnabled;
        s.ScreenCapture.GlobalHotkey = string.IsNullOrWhiteSpace(_capGlobalHotkey) ? "PrintScreen" : _capGlobalHotkey.Trim();
        s.ScreenCapture.GlobalHotkeyMode = _capGlobalMode;
        // Raises any delay below 50 to 50, so 20 saves as 50 while 120 stays 120. The field itself
        // is not changed.
        s.ScreenCapture.ScrollDelayMs = Math.Max(50, _capScrollDelayMs);
        
        s.ClipboardHistory.Enabled = _clipboardEnabled;
        s.ClipboardHistory.MaxItems = _clipboardMaxItems;

        var sys = s.SystemCommands;
        sys.ShowLock       = _sysShowLock;
        sys.ShowSleep      = _sysShowSleep;
        sys.ShowRestart    = _sysShowRestart;
        sys.ShowShutdown   = _sysShowShutdown;
        sys.ShowHibernate  = _sysShowHibernate;
        sys.ShowLogout     = _sysShowLogout;
        sys.ShowRecycleBin = _sysShowRecycleBin;
        // A new dictionary replaces the old one, so aliases cleared in the UI are removed.
        var cmdAliases = new Dictionary<string, List<string>>();
        // A command gets a key only when parsing yields at least one alias.
        void SaveAlias(string key, string val) {
            var list = ParseAliases(val);
            if (list.Count > 0) cmdAliases[key] = list;
        }
        SaveAlias("lock", _aliasLock);
        SaveAlias("sleep", _aliasSleep);
        SaveAlias("restart", _aliasRestart);
        SaveAlias("shutdown", _aliasShutdown);
        SaveAlias("hibernate", _aliasHibernate);
        SaveAlias("logout", _aliasLogout);
        SaveAlias("recycle", _aliasRecycle);
        sys.CommandAliases = cmdAliases;

        // Persistence happens only after every value above has been copied into Settings.
        _service.Save();
        SaveCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Key and content are required, but Name may be blank. Trimming also strips leading and
    /// trailing blank lines from the content.
    /// </summary>
    public bool AddSnippet()
    {
        if (string.IsNullOrWhiteSpace(_newSnippetKey) || string.IsNullOrWhiteSpace(_newSnippetContent)) return false;
        if (Snippets.Any(sn => sn.Key.Equals(_newSnippetKey.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
        Snippets.Add(new SnippetRowModel { Key = _newSnippetKey.Trim(), Name = _newSnippetName.Trim(), Content = _newSnippetContent.Trim() });
        NewSnippetKey = ""; NewSnippetName = ""; NewSnippetContent = "";
        return true;
    }
    public void RemoveSnippet(SnippetRowModel row) => Snippets.Remove(row);

    /// <summary>
    /// Shared by the constructor for all seven system commands.
    /// </summary>
    private static string FormatAliases(Dictionary<string, List<string>> dict, string key)
    {
        if (!dict.TryGetValue(key, out var vals)) return "";
        return string.Join(", ", vals);
    }

    /// <summary>
    /// Splits on commas, trims, and drops empty pieces, so " lk, ,l ," gives ["lk", "l"].
    /// Duplicates are kept.
    /// </summary>
    private static List<string> ParseAliases(string input) =>
        input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
             .Where(s => !string.IsNullOrWhiteSpace(s))
             .ToList();

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name; dependent properties pass their name
    /// explicitly with nameof.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
