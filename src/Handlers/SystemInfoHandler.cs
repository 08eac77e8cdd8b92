/*
 * Answers "info" queries with six kinds of system facts: IPv4 addresses, battery, default playback
 * volume, uptime, processor, and fixed-drive space. GetItemsAsync filters the Parts table by key
 * or display name, calls each matching reader with that part's glyph, and appends the returned
 * items in table order. A reader that returns nothing or throws is replaced by one "unknown" item.
 * Every item built by Item carries its copy text in Data, which ExecuteAsync puts on the
 * clipboard. Nothing is cached, so every query reads the system again.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// 시스템 정보 핸들러 — info (또는 *) 뒤에 ip / battery / volume / uptime / cpu / disk.
/// 읽을 수 없는 항목은 "알 수 없음"으로 표시하고 나머지는 그대로 보여줍니다.
/// </summary>
public class SystemInfoHandler : IActionHandler
{
    public string Prefix => "info";
    public PluginMetadata Metadata => new("SystemInfo", "시스템 정보 — IP·배터리·볼륨·가동시간·CPU·디스크", "1.0", "AX");

    /// <summary>
    /// Read receives the part's glyph so every item a reader builds carries that part's icon.
    /// </summary>
    private record Part(string Key, string Name, string Glyph, Func<string, IEnumerable<LauncherItem>> Read);

    /// <summary>
    /// The array order sets the order of result groups; the key and name are also what the query is
    /// matched against.
    /// </summary>
    private static readonly Part[] Parts =
    [
        new("ip",      "IP 주소",   "\uE968", ReadIp),
        new("battery", "배터리",    "\uE83F", ReadBattery),
        new("volume",  "볼륨",      "\uE767", ReadVolume),
        new("uptime",  "가동 시간", "\uE823", ReadUptime),
        new("cpu",     "프로세서",  "\uE950", ReadCpu),
        new("disk",    "디스크",    "\uEDA2", ReadDisks),
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // An empty or blank query matches all six parts; "u" matches volume, uptime and cpu by
        // key.
        var q = query.Trim();
        var items = new List<LauncherItem>();
        foreach (var part in Parts.Where(p => q.Length == 0
                     || p.Key.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            // Each part is read on its own, so one that fails leaves the others.
            try
            {
                // ToList forces the deferred LINQ in ReadIp and ReadDisks to run here, inside the
                // try, so errors while enumerating are caught per part.
                var read = part.Read(part.Glyph).ToList();
                // Empty output comes from a failed power-status call, an unknown battery percent,
                // or no up IPv4 interface or ready fixed drive; each case becomes one unknown
                // item.
                items.AddRange(read.Count > 0 ? read : [Unknown(part)]);
            }
            catch (Exception ex)
            {
                LogService.Debug($"시스템 정보 읽기 실패 ({part.Key}): {ex.Message}");
                items.Add(Unknown(part));
            }
        }

        // Every matched part adds at least one item, so this list is empty only when the query
        // matched no part; the subtitle lists the valid keys.
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}' — 시스템 정보 없음", "ip  /  battery  /  volume  /  uptime  /  cpu  /  disk", IconGlyph: "\uE7BA"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items built by Item have string Data; unknown and no-match items do nothing on
        // Enter, and clipboard errors are ignored.
        if (item.Data is string value)
        {
            try { System.Windows.Clipboard.SetText(value); }
            catch { }
        }
        return Task.CompletedTask;
    }

    private static LauncherItem Unknown(Part part)
        => new($"{part.Name}: 알 수 없음", "읽을 수 없습니다", IconGlyph: part.Glyph);

    /// <summary>
    /// The copied value may differ from the title, e.g. the battery copies "80% (state)" while the
    /// title shows only the percent.
    /// </summary>
    private static LauncherItem Item(string title, string subtitle, string value, string glyph)
        => new(title, subtitle + "  ·  Enter로 복사", Data: value, IconGlyph: glyph);

    private static IEnumerable<LauncherItem> ReadIp(string glyph)
    {
        var host = Dns.GetHostName();
        // Only interfaces that are up and not loopback are used, and only their IPv4 addresses,
        // giving one item per address with the host name in each subtitle.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => Item($"IP 주소: {a.Address}", $"{n.Name}  ·  호스트 {host}", a.Address.ToString(), glyph)));
    }

    private static IEnumerable<LauncherItem> ReadBattery(string glyph)
    {
        if (!GetSystemPowerStatus(out var s)) return [];
        // Flag 128: no system battery; 255 is an unknown percent.
        if (s.BatteryFlag == 128) return [Item("배터리: 없음", "배터리가 없는 시스템", "없음", glyph)];
        if (s.BatteryLifePercent == 255) return [];
        // The charging bit (8) is tested first, so a charging battery reads 충전 중 even though the
        // AC line is also online (1).
        var state = (s.BatteryFlag & 8) != 0 ? "충전 중" : s.ACLineStatus == 1 ? "전원 연결됨" : "배터리 사용 중";
        return [Item($"배터리: {s.BatteryLifePercent}%", state, $"{s.BatteryLifePercent}% ({state})", glyph)];
    }

    private static IEnumerable<LauncherItem> ReadVolume(string glyph)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var volume = device.AudioEndpointVolume;
        // The scalar is 0 to 1; 0.456 becomes 45.6, rounded to "46%", with " (음소거)" appended when
        // muted.
        var value = $"{Math.Round(volume.MasterVolumeLevelScalar * 100)}%" + (volume.Mute ? " (음소거)" : "");
        return [Item($"볼륨: {value}", device.FriendlyName, value, glyph)];
    }

    private static IEnumerable<LauncherItem> ReadUptime(string glyph)
    {
        // Milliseconds since boot are split without capping days; 93,784,000 ms gives 1일 2시간 3분,
        // with the 4 seconds dropped.
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var value = $"{up.Days}일 {up.Hours}시간 {up.Minutes}분";
        return [Item($"가동 시간: {value}", "마지막 부팅 이후", value, glyph)];
    }

    private static IEnumerable<LauncherItem> ReadCpu(string glyph)
    {
        string name;
        try
        {
            // Only the first processor's key is read; a missing key or value, or a registry error,
            // yields 알 수 없음 instead of failing the part.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            name = (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "알 수 없음";
        }
        catch { name = "알 수 없음"; }
        // The core count is Environment.ProcessorCount, the logical processors this process sees.
        var cores = $"{Environment.ProcessorCount}코어";
        return [Item($"CPU: {name}", cores, $"{name} ({cores})", glyph)];
    }

    private static IEnumerable<LauncherItem> ReadDisks(string glyph)
        => DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d =>
            {
                var value = $"{Gb(d.AvailableFreeSpace)} 여유 / {Gb(d.TotalSize)}";
                return Item($"디스크 {d.Name}: {value}", d.VolumeLabel, $"{d.Name} {value}", glyph);
            });

    /// <summary>
    /// Binary gigabytes with one decimal; 536,870,912,000 bytes prints "500.0 GB".
    /// </summary>
    private static string Gb(long bytes) => $"{bytes / 1024d / 1024 / 1024:F1} GB";

    /// <summary>
    /// Sequential layout keeps these fields in the order the native call fills them; reordering
    /// would misread every value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
}
