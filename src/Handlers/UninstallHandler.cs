/*
 * Searches the programs registered for uninstall in the Windows registry and runs the chosen
 * entry's uninstall command. GetInstalledApps reads the uninstall keys under HKLM and HKCU, in
 * both the native and WOW6432Node views, then filters and deduplicates them. The result sits in a
 * static cache for 30 seconds, shared by all instances. GetItemsAsync matches the query against
 * name and publisher and attaches each InstalledApp to its item. ExecuteAsync splits the stored
 * command line into program and arguments and starts it through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;
using PrideVio.Services;
using Microsoft.Win32;

namespace PrideVio.Handlers
{
    /// <summary>
    /// uninstall: 설치된 앱 제거 — 레지스트리 기반으로 제거 실행
    /// </summary>
    public class UninstallHandler : IActionHandler
    {
        /// <summary>
        /// These are the native and 32-bit registration views; each path is read under HKLM and
        /// then HKCU.
        /// </summary>
        private static readonly string[] _regPaths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// Null until the first scan, then holds the scan time and the sorted list. Because it is
        /// static, every UninstallHandler instance sees the same result.
        /// </summary>
        private static (DateTime Time, List<InstalledApp> Apps)? _cache;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

        public string Prefix => "uninstall";
        public PluginMetadata Metadata => new("Uninstall", "앱 제거 — uninstall 뒤에 앱 이름 입력", "1.0", "Northwind");

        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
        {
            var q = query.Trim();

            if (string.IsNullOrWhiteSpace(q))
                return Task.FromResult<IEnumerable<LauncherItem>>(
                [
                new LauncherItem("제거할 앱 이름을 입력하세요", "예: uninstall chrome  ·  uninstall office", Icon: "\uE74D"),
                ]);

            // Matches are case-insensitive substring hits on the display name or, when it is
            // present, the publisher. At most 12 are shown, in name order.
            var apps = GetInstalledApps()
                .Where(a =>
                    a.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (a.Publisher?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(a => a.Name)
                .Take(12)
                .ToList();

            if (!apps.Any())
                return Task.FromResult<IEnumerable<LauncherItem>>(
                [
                new LauncherItem("검색 결과 없음", $"'{q}'에 해당하는 설치된 앱이 없습니다", Icon: "\uE946"),
                ]);

            var items = apps
                .Select(a => new LauncherItem(
                    a.Name,
                    BuildSubtitle(a),
                    Icon: "\uE74D",
                    Data: a))
                .ToList();

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
        {
            if (item.Data is not InstalledApp app)
                return Task.CompletedTask;

            if (string.IsNullOrWhiteSpace(app.UninstallString))
            {
                LogService.Warn($"제거 문자열 없음: {app.Name}");
                return Task.CompletedTask;
            }

            try
            {
                var cmd = app.UninstallString.Trim();

                // MSIEXEC 기반이면 /x 대신 /I로 직접 전달하지 않고 그대로 실행
                if (cmd.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase))
                {
                    // The "msiexec" or "msiexec.exe" prefix is removed and the remaining switches
                    // are passed unchanged. A quoted "msiexec.exe" path does not start with
                    // "msiexec", so it goes to the generic branch.
                    var args = cmd.Substring("msiexec".Length).Trim();
                    // This handles the unquoted "msiexec.exe" form: "MsiExec.exe /X{GUID}" leaves
                    // ".exe /X{GUID}" after the prefix is cut, and dropping ".exe" leaves
                    // "/X{GUID}" as the arguments.
                    if (args.StartsWith(".exe", StringComparison.OrdinalIgnoreCase)) args = args[4..].Trim();
                    var psi = new ProcessStartInfo("msiexec.exe", args)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(psi)?.Dispose();
                }
                else
                {
                    // 일반 경로: 인자가 있으면 분리
                    string exe, fileArgs;
                    if (cmd.StartsWith('"'))
                    {
                        // For a quoted path, the text inside the first pair of quotes is the
                        // program and the rest is the arguments. With no closing quote, the whole
                        // string, quote included, is used as the program.
                        int closing = cmd.IndexOf('"', 1);
                        exe = closing > 0 ? cmd.Substring(1, closing - 1) : cmd;
                        fileArgs = closing > 0 ? cmd[(closing + 1)..].Trim() : "";
                    }
                    else
                    {
                        // An unquoted program path with spaces, such as one under Program Files,
                        // is split after its ".exe" when that names an existing file.
                        int exeEnd = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
                        int space = exeEnd > 3 && System.IO.File.Exists(cmd[..exeEnd]) ? cmd.IndexOf(' ', exeEnd) : cmd.IndexOf(' ');
                        // A command with no space, or none after the .exe, runs as the program
                        // with no arguments.
                        if (space > 0)
                        {
                            exe = cmd[..space];
                            fileArgs = cmd[(space + 1)..];
                        }
                        else
                        {
                            exe = cmd;
                            fileArgs = "";
                        }
                    }

                    var psi = new ProcessStartInfo(exe, fileArgs) { UseShellExecute = true };
                    Process.Start(psi)?.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogService.Warn($"제거 실행 실패 [{app.Name}]: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        // ── 헬퍼 ─────────────────────────────────────────────────────

        private static string BuildSubtitle(InstalledApp a)
        {
            var parts = new List<string>();
            // Only non-blank fields are joined, and the action hint always comes last: with just a
            // publisher and version 1.2 the result is "<publisher>  ·  v1.2  ·  Enter로 제거".
            if (!string.IsNullOrWhiteSpace(a.Publisher)) parts.Add(a.Publisher);
            if (!string.IsNullOrWhiteSpace(a.Version)) parts.Add($"v{a.Version}");
            if (!string.IsNullOrWhiteSpace(a.InstallDate)) parts.Add(a.InstallDate);
            parts.Add("Enter로 제거");
            return string.Join("  ·  ", parts);
        }

        private static List<InstalledApp> GetInstalledApps()
        {
            // DateTime.Now is used both here and when storing, so the 30-second window is measured
            // in local time. A missing or expired cache triggers a full rescan.
            if (_cache.HasValue && DateTime.Now - _cache.Value.Time < CacheTtl)
                return _cache.Value.Apps;

            var apps = new List<InstalledApp>();
            // Holds the names seen so far, ignoring case. HKLM is read before HKCU and the native
            // view before WOW6432Node, so the first entry found under a name is the one kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (var path in _regPaths)
                {
                    try
                    {
                        // A missing key returns null and the path is skipped. An exception while
                        // opening or listing a path skips that whole path, while one inside a
                        // single subkey skips only that entry.
                        using var root = hive.OpenSubKey(path);
                        if (root is null) continue;

                        foreach (var sub in root.GetSubKeyNames())
                        {
                            try
                            {
                                using var key = root.OpenSubKey(sub);
                                if (key is null) continue;

                                var displayName = key.GetValue("DisplayName") as string;
                                var uninstallString = key.GetValue("UninstallString") as string;

                                if (string.IsNullOrWhiteSpace(displayName)) continue;
                                if (string.IsNullOrWhiteSpace(uninstallString)) continue;

                                // KB 업데이트(시스템 패치) 는 제외
                                if (displayName.StartsWith("KB", StringComparison.OrdinalIgnoreCase) &&
                                    displayName.Length < 12) continue;

                                // SystemComponent = 1 이면 시스템 제거 대상 → 제외
                                var sys = key.GetValue("SystemComponent");
                                // Only a DWORD read back as the int 1 excludes the entry; a string
                                // value "1" does not.
                                if (sys is int s && s == 1) continue;

                                // The name is marked as seen after the SystemComponent check, so a
                                // hidden system entry never hides a visible entry with the same name.
                                if (!seen.Add(displayName)) continue;  // 중복 제거

                                apps.Add(new InstalledApp
                                {
                                    Name = displayName,
                                    UninstallString = uninstallString,
                                    Publisher = key.GetValue("Publisher") as string,
                                    Version = key.GetValue("DisplayVersion") as string,
                                    InstallDate = FormatDate(key.GetValue("InstallDate") as string)
                                });
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The list is sorted by name using ordinal, case-insensitive comparison before it is
            // cached.
            apps.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _cache = (DateTime.Now, apps);
            return apps;
        }

        /// <summary>
        /// Only an eight-character numeric value in yyyyMMdd form is reformatted, as yyyy-MM-dd.
        /// Any other length, non-numeric text or null returns null, and the subtitle then leaves
        /// the date out.
        /// </summary>
        private static string? FormatDate(string? raw)
        {
            if (raw?.Length == 8 && int.TryParse(raw, out _))
                return $"{raw[..4]}-{raw[4..6]}-{raw[6..]}";
            return null;
        }
    }

    /// <summary>
    /// Holds one registry uninstall entry. Instances are kept in the shared cache and reach
    /// ExecuteAsync through LauncherItem.Data.
    /// </summary>
    internal sealed class InstalledApp
    {
        public string Name { get; init; } = "";
        public string? UninstallString { get; init; }
        public string? Publisher { get; init; }
        public string? Version { get; init; }
        public string? InstallDate { get; init; }
    }
}
