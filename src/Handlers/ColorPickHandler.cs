using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrideVio.SDK;
using PrideVio.Views;

namespace PrideVio.Handlers;

public class ColorPickHandler : IActionHandler
{
    public string Prefix => "pick";

    public PluginMetadata Metadata => new PluginMetadata(
        Name:        "ColorPick",
        Description: "스포이드 색상 추출 — pick",
        Version:     "1.0",
        Author:      "AX"
    );

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem(
                Title:     "스포이드로 화면 색상 추출",
                Subtitle:  "Enter → 스포이드 모드 진입  ·  화면 아무 곳을 클릭하면 색상 코드 추출  ·  Esc 취소",
                Data:      "__PICK__",
                IconGlyph: "\xE771"
            )
        });
    }

    /// <summary>
    /// Cancelling ct during the 200 ms delay throws out of this method before any window opens.
    /// </summary>
    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only the item built in GetItemsAsync, which carries the "__PICK__" signal, starts
        // picking.
        if (item.Data is not string signal || signal != "__PICK__")
            return;

        // 메인 창 숨기기 위한 딜레이
        await Task.Delay(200, ct);

        // UI 스레드에서 EyeDropperWindow 표시
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Invoke is synchronous and ShowDialog blocks, so this method completes only after the
            // dropper closes. With no picked colour, no result window appears.
            var dropper = new EyeDropperWindow();
            dropper.ShowDialog();

            if (dropper.PickedColor.HasValue)
            {
                var resultWin = new ColorPickResultWindow(dropper.PickedColor.Value, dropper.PickX, dropper.PickY);
                resultWin.Show();
            }
        });
    }
}
