/*
 * Boots the launcher as a single-instance tray application. OnStartup loads settings first, then
 * builds the index, search engine and command resolver, registers the built-in handlers and then
 * plugins, creates the launcher window, and finally starts the global keyboard hook and the tray
 * icon. Hotkey events are marshalled through the Dispatcher to toggle the launcher or run a screen
 * capture. The tray menu and the settings window share the same fields, and saving settings pushes
 * the new hotkeys back into the listener. OnExit disposes the long-lived services and releases the
 * instance mutex.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using PrideVio.Core;
using PrideVio.Handlers;
using PrideVio.Services;
using PrideVio.ViewModels;
using PrideVio.Views;
using Microsoft.Win32;
using WinApplication = System.Windows.Application;
using WinForms = System.Windows.Forms;
using Process = System.Diagnostics.Process;

namespace PrideVio;

public partial class App : WinApplication
{
    /// <summary>
    /// Created with initial ownership and kept for the whole process life; it is set to null when
    /// another instance already holds the name, so OnExit only releases a mutex this process
    /// acquired.
    /// </summary>
    private System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// Per-user Run key; the value named AutoRunName holds the quoted executable path while auto
    /// start is on.
    /// </summary>
    private const string AutoRunKey  = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutoRunName = "PrideVio";

    private InputListener? _inputListener;
    private LauncherWindow? _launcher;
    private WinForms.NotifyIcon? _trayIcon;
    private SettingsService? _settings;
    private SettingsWindow? _settingsWindow;
    private ClipboardHistoryService? _clipboardHistory;
    private IndexService? _indexService;
    private SessionTrackingService? _sessionTracking;
    private WorktimeReminderService? _worktimeReminder;
    private ScreenCaptureHandler? _captureHandler;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 중복 실행 방지
        _singleInstanceMutex = new System.Threading.Mutex(true, @"Global\PrideVio_SingleInstance", out bool isNew);
        // isNew is false when a mutex with this name already exists. In that case this process
        // never gained ownership, so it disposes the handle rather than releasing it, shows a
        // notice and shuts down; the return keeps the rest of OnStartup from running, so no
        // service or hook is created.
        if (!isNew)
        {
            System.Windows.MessageBox.Show(
                "AX Commander가 이미 실행 중입니다.\n트레이 아이콘을 확인하세요.",
                "PrideVio", MessageBoxButton.OK, MessageBoxImage.Information);
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        LogService.Info("=== PrideVio 시작 ===");

        // 1. 설정 로드
        _settings = new SettingsService();
        var settings = _settings;
        // Must run before anything reads settings.Settings: the language, handlers, hotkeys and
        // theme below all take their values from it.
        settings.Load();

        // 언어 초기화 (L10n 캐시를 설정 로드 직후 동기화)
        L10n.SetLanguage(settings.Settings.Launcher.Language);

        // 2. 인덱스 서비스
        _indexService = new IndexService(settings);
        var index = _indexService;

        // 3. 핵심 엔진 초기화
        var fuzzyEngine  = new FuzzyEngine(index);
        // Collects the handlers registered in steps 6 and 7; the view model receives it only after
        // all of them are in.
        var commandResolver = new CommandResolver(fuzzyEngine, settings);

        // 4. 컨텍스트 집중 모드
        var contextManager = new ContextManager(settings);

        // 5. 백그라운드 서비스
        _sessionTracking = new SessionTrackingService();
        _worktimeReminder = new WorktimeReminderService(settings, Dispatcher);
        _clipboardHistory = new ClipboardHistoryService(settings);

        // 6. 핸들러 등록
        commandResolver.RegisterHandler(new CalculatorHandler());
        commandResolver.RegisterHandler(new SystemCommandHandler(settings));
        commandResolver.RegisterHandler(new SnippetHandler(settings));
        commandResolver.RegisterHandler(new ClipboardHistoryHandler(_clipboardHistory));
        commandResolver.RegisterHandler(new WorkspaceHandler(contextManager, settings));
        commandResolver.RegisterHandler(new UrlAliasHandler(settings));
        commandResolver.RegisterHandler(new FolderAliasHandler(settings));
        commandResolver.RegisterHandler(new BatchHandler(settings));
        commandResolver.RegisterHandler(new ClipboardHandler(settings));
        commandResolver.RegisterHandler(new BookmarkHandler());
        commandResolver.RegisterHandler(new WebSearchHandler(settings));
        commandResolver.RegisterHandler(new ProcessHandler());
        commandResolver.RegisterHandler(new MediaHandler());
        commandResolver.RegisterHandler(new SystemInfoHandler());
        commandResolver.RegisterHandler(new StarInfoHandler());
        commandResolver.RegisterHandler(new EmojiHandler());
        commandResolver.RegisterHandler(new ColorHandler());
        commandResolver.RegisterHandler(new RecentFilesHandler());
        commandResolver.RegisterHandler(new NoteHandler());
        commandResolver.RegisterHandler(new UninstallHandler());
        commandResolver.RegisterHandler(new PortHandler());
        commandResolver.RegisterHandler(new EnvHandler());
        commandResolver.RegisterHandler(new JsonHandler());
        commandResolver.RegisterHandler(new EncodeHandler());
        commandResolver.RegisterHandler(new SnapHandler());
        // Kept in a field as well as registered, because the global capture hotkey calls it
        // directly without going through the resolver.
        _captureHandler = new ScreenCaptureHandler(settings);
        commandResolver.RegisterHandler(_captureHandler);
        commandResolver.RegisterHandler(new ColorPickHandler());
        commandResolver.RegisterHandler(new DateCalcHandler());
        commandResolver.RegisterHandler(new ServiceHandler(_clipboardHistory));
        commandResolver.RegisterHandler(new TextStatsHandler());
        commandResolver.RegisterHandler(new FavoriteHandler());
        commandResolver.RegisterHandler(new RenameHandler());
        commandResolver.RegisterHandler(new MonitorHandler());
        commandResolver.RegisterHandler(new ScaffoldHandler());
        commandResolver.RegisterHandler(new HelpHandler());

        // 7. 플러그인 로드
        var pluginHost = new PluginHost(settings, commandResolver);
        // Receives the same resolver, so plugin handlers are added after the built-ins; the tray
        // menu's reload item reuses this instance.
        pluginHost.LoadAll();

        // 8. UI 초기화
        var viewModel = new LauncherViewModel(commandResolver, settings);
        // OpenSettingsAction lets the launcher open the same single settings window the tray menu
        // uses.
        _launcher = new LauncherWindow(viewModel) { OpenSettingsAction = OpenSettings };
        // 트레이에서 여는 설정·통계·정보 창도 처음부터 테마 브러시를 쓰도록 바로 적용
        _launcher.ApplyTheme();

        // ClipboardHistoryService: 창 핸들 생성 후 초기화 (UI 스레드)
        Dispatcher.BeginInvoke(new Action(() => _clipboardHistory?.Initialize()),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // 인덱스 빌드 (백그라운드)
        index.BuildAsync().ContinueWith(_ => index.StartWatchers());

        // 9. 글로벌 단축키 리스너
        _inputListener = new InputListener();
        _inputListener.HotkeyTriggered     += OnHotkeyTriggered;
        _inputListener.CaptureHotkeyTriggered += OnCaptureHotkeyTriggered;
        _inputListener.HookFailed          += OnHookFailed;
        // Both hotkeys and the KeyFilter are set before Start, so the hook works with the
        // configured values from its first callback.
        _inputListener.UpdateHotkey(settings.Settings.Hotkey);
        _inputListener.UpdateCaptureHotkey(settings.Settings.ScreenCapture.GlobalHotkey, settings.Settings.ScreenCapture.GlobalHotkeyEnabled);

        // 스니펫 키 감시 — InputListener 훅 체인(CallNextHookEx) 경유
        var snippetExpander = new SnippetExpander(settings);
        _inputListener.KeyFilter = snippetExpander.HandleKey;
        _inputListener.Start();

        // 10. 트레이 아이콘
        SetupTrayIcon(pluginHost, settings);

        LogService.Info($"초기화 완료. {settings.Settings.Hotkey}로 실행하세요.");
    }

    /// <summary>
    /// Toggles the launcher. The foreground window is recorded before dispatch, and the visibility
    /// check runs on the UI thread; only opens, not hides, are counted in usage statistics.
    /// </summary>
    private void OnHotkeyTriggered(object? sender, EventArgs e)
    {
        WindowTracker.Capture();  // WS_EX_NOACTIVATE 창은 Deactivated 미발생 — 여기서 직접 캡처
        Dispatcher.Invoke(() =>
        {
            if (_launcher is null) return;

            if (_launcher.IsVisible)
                _launcher.Hide();
            else
            {
                UsageStatisticsService.RecordLauncherOpen();
                _launcher.Show();
            }
        });
    }

    private void OnCaptureHotkeyTriggered(object? sender, EventArgs e)
    {
        WindowTracker.Capture();  // WS_EX_NOACTIVATE 창은 Deactivated 미발생 — 여기서 직접 캡처
        // Read before dispatch; falls back to "screen" when settings are absent.
        var mode = _settings?.Settings.ScreenCapture.GlobalHotkeyMode ?? "screen";
        // The async lambda's task is not awaited here, so the catch inside is what logs capture
        // failures.
        Dispatcher.Invoke(async () =>
        {
            if (_captureHandler is null) return;
            try { await _captureHandler.CaptureDirectAsync(mode); }
            catch (Exception ex) { LogService.Error($"글로벌 캡처 실패: {ex.Message}"); }
        });
    }

    /// <summary>
    /// Shows a warning balloon naming the configured hotkey. If this fires before SetupTrayIcon has
    /// run, _trayIcon is still null and nothing is shown.
    /// </summary>
    private void OnHookFailed(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            _trayIcon?.ShowBalloonTip(3000,
                "PrideVio",
                "글로벌 단축키 등록에 실패했습니다.\n다른 앱과 " + (_settings?.Settings.Hotkey ?? "단축키") + "가 충돌하고 있을 수 있습니다.",
                WinForms.ToolTipIcon.Warning);
        });
    }

    /// <summary>
    /// Builds the tray icon and its menu; actions that open or show WPF windows go through
    /// Dispatcher.Invoke.
    /// </summary>
    private void SetupTrayIcon(PluginHost pluginHost, SettingsService settings)
    {
        _trayIcon = new WinForms.NotifyIcon
        {
            Text = "PrideVio",
            Visible = true,
            Icon = LoadAppIcon()
        };

        var menu = new WinForms.ContextMenuStrip();
        TrayContextMenu.Apply(menu);

        menu.Items.Add(TrayContextMenu.MakeItem("PrideVio 열기", "\uE7C5", (_, _) =>
            Dispatcher.Invoke(() => _launcher?.Show())));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(TrayContextMenu.MakeItem("설정", "\uE713", (_, _) =>
            Dispatcher.Invoke(OpenSettings)));
        menu.Items.Add(TrayContextMenu.MakeItem("플러그인 재로드", "\uE72C", (_, _) =>
        {
            // Uses the PluginHost created in OnStartup; the balloon appears after Reload returns.
            pluginHost.Reload();
            _trayIcon.ShowBalloonTip(2000, "PrideVio", "플러그인이 재로드되었습니다.",
                WinForms.ToolTipIcon.Info);
        }));
        menu.Items.Add(TrayContextMenu.MakeItem("로그 폴더 열기", "\uE838", (_, _) =>
        {
            // This is the roaming AppData folder named after AutoRunName, e.g.
            // %APPDATA%\PrideVio\logs.
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AutoRunName, "logs");
            // UseShellExecute lets the shell launch explorer with the folder path as its argument.
            Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", logDir) { UseShellExecute = true });
        }));
        menu.Items.Add(TrayContextMenu.MakeItem("정보", "\uE946", (_, _) =>
            Dispatcher.Invoke(() => new AboutWindow().Show())));
        menu.Items.Add(TrayContextMenu.MakeItem("사용 통계", "\uE9D9", (_, _) =>
            Dispatcher.Invoke(() => new StatisticsWindow().Show())));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Checked is set in the initializer before the CheckedChanged handler is attached, so
        // building the menu never writes to the registry. After that, CheckOnClick flips the state
        // on each click and the handler writes or deletes the Run value.
        var autoStartItem = new WinForms.ToolStripMenuItem("Windows 시작 시 자동 실행")
        {
            Tag = "\uE82F",
            CheckOnClick = true,
            Checked = IsAutoStartEnabled()
        };
        autoStartItem.CheckedChanged += (_, _) => SetAutoStart(autoStartItem.Checked);
        menu.Items.Add(autoStartItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Removes the hook and tray icon immediately, then Shutdown leads to OnExit, which
        // disposes the remaining services.
        menu.Items.Add(TrayContextMenu.MakeItem("종료", "\uE711", (_, _) =>
        {
            _inputListener?.Dispose();
            _trayIcon?.Dispose();
            Shutdown();
        }));

        _trayIcon.ContextMenuStrip = menu;
        // A left click only shows the launcher; unlike the hotkey, it does not hide a visible one.
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                Dispatcher.Invoke(() => _launcher?.Show());
        };

        // 트레이 balloon 알림 연결
        NotificationService.Initialize((title, msg) =>
            Dispatcher.Invoke(() =>
                _trayIcon?.ShowBalloonTip(4000, title, msg, WinForms.ToolTipIcon.Info)));
    }

    /// <summary>
    /// Keeps at most one settings window: a visible one is activated, while one that is no longer
    /// visible is replaced with a fresh view model, so unsaved edits are not carried over.
    /// </summary>
    private void OpenSettings()
    {
        if (_settingsWindow is { IsVisible: true }) { _settingsWindow.Activate(); return; }
        if (_settings is null || _launcher is null) return;

        var vm = new SettingsViewModel(_settings);
        _settingsWindow = new SettingsWindow(vm,
            onThemeChanged: themeKey =>
            {
                // The custom preview uses the unsaved rows in the view model: each row names a
                // CustomThemeColors property as a string and its hex is set by reflection, so a
                // name that matches no property is skipped by the null-conditional. Other themes
                // use the saved custom colors.
                if (themeKey == "custom")
                {
                    var colors = new PrideVio.Models.CustomThemeColors();
                    foreach (var row in vm.ColorRows)
                        typeof(PrideVio.Models.CustomThemeColors)
                            .GetProperty(row.Property)?.SetValue(colors, row.Hex);
                    _launcher.ApplyTheme(themeKey, colors);
                }
                else
                    _launcher.ApplyTheme(themeKey, _settings.Settings.Launcher.CustomTheme);
            },
            onThemeRevert: () =>
            {
                // 닫으면 저장 여부와 상관없이 설정에 저장된 테마로
                _launcher.ApplyTheme(
                    _settings.Settings.Launcher.Theme ?? "system",
                    _settings.Settings.Launcher.CustomTheme);
            })
        {
            // Passes the window's suspend flag straight to the listener's SuspendHotkey.
            SuspendHotkeyCallback = suspend =>
            {
                if (_inputListener is not null)
                    _inputListener.SuspendHotkey = suspend;
            }
        };
        // After each save the listener is re-armed with the stored hotkeys, so changes take effect
        // without a restart.
        vm.SaveCompleted += (_, _) =>
        {
            if (_inputListener is not null && _settings is not null)
            {
                _inputListener.UpdateHotkey(_settings.Settings.Hotkey);
                _inputListener.UpdateCaptureHotkey(
                    _settings.Settings.ScreenCapture.GlobalHotkey,
                    _settings.Settings.ScreenCapture.GlobalHotkeyEnabled);
            }
        };
        _settingsWindow.Show();
    }

    /// <summary>
    /// Looks for Assets\icon.ico beside the executable, using the base directory when ProcessPath
    /// has no directory, and returns the stock application icon when the file is missing or fails
    /// to load.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            var exeDir   = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            var iconPath = Path.Combine(exeDir, "Assets", "icon.ico");
            if (File.Exists(iconPath)) return new Icon(iconPath);
        }
        catch { }
        return SystemIcons.Application;
    }

    /// <summary>
    /// Any value under the name counts as enabled, whatever path it holds; a registry error reads
    /// as disabled.
    /// </summary>
    private static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AutoRunKey, false);
            return key?.GetValue(AutoRunName) is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Opens the existing Run key without creating it. Enabling stores the path in quotes so a path
    /// with spaces stays one command, and is skipped when no path is found. Deleting passes false
    /// so a missing value is not an error. Failures are logged, and the menu check keeps its
    /// clicked state.
    /// </summary>
    private static void SetAutoStart(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AutoRunKey, writable: true);
            if (key is null) return;
            if (enable)
            {
                var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue(AutoRunName, $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue(AutoRunName, false);
            }
        }
        catch (Exception ex)
        {
            LogService.Warn("자동 시작 레지스트리 설정 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// Null-conditional calls let this run after the early single-instance exit, where every
    /// service field is still null.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _inputListener?.Dispose();
        _clipboardHistory?.Dispose();
        _indexService?.Dispose();
        _sessionTracking?.Dispose();
        _worktimeReminder?.Dispose();
        _trayIcon?.Dispose();
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        LogService.Info("=== PrideVio 종료 ===");
        base.OnExit(e);
    }
}
