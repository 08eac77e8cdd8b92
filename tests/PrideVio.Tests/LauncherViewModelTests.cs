/*
 * Builds a LauncherViewModel over an indexed TestLauncher and checks how typing, moving the
 * selection, action mode and merge marking change Results, SelectedItem and MergeCount. Queries
 * finish asynchronously after InputText is set, so TypedAsync waits for a selection before tests
 * read the state.
 */
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;
using PrideVio.ViewModels;
using Xunit;

namespace PrideVio.Tests;

public class LauncherViewModelTests
{
    private static async Task<LauncherViewModel> TypedAsync(string text, params string[] files)
    {
        var launcher = await LauncherTests.IndexedAsync(files);
        var vm = new LauncherViewModel(launcher.Resolver, launcher.Settings) { InputText = text };
        // Polls for up to 200 × 10 ms = 2 seconds until the first selection appears.
        for (var i = 0; i < 200 && vm.SelectedItem is null; i++) await Task.Delay(10);
        return vm;
    }

    [Fact]
    public async Task TypingGivesResultsAndASelection()
    {
        var vm = await TypedAsync("calc", "Calculator.exe", "MyCalc.lnk");
        Assert.Equal(["Calculator", "MyCalc"], vm.Results.Select(i => i.Title));
        Assert.Same(vm.Results[0], vm.SelectedItem);

        // Two moves over two results stop at the ends, so the selection does not wrap.
        vm.SelectNext(); vm.SelectNext();
        Assert.Same(vm.Results[1], vm.SelectedItem);
        vm.SelectPrev(); vm.SelectPrev();
        Assert.Same(vm.Results[0], vm.SelectedItem);

        vm.InputText = "zzqqxx";
        // No match gives a single no_results item, and empty input clears both the results and the
        // selection.
        Assert.Equal(L10n.Get("no_results"), Assert.Single(vm.Results).Title);
        vm.InputText = "";
        Assert.Empty(vm.Results);
        Assert.Null(vm.SelectedItem);
    }

    [Fact]
    public async Task ActionModeOnAFileResultOffersFourActions()
    {
        var vm = await TypedAsync("보고서", "보고서.lnk");
        var file = vm.SelectedItem!;
        Assert.True(vm.CanEnterActionMode());

        vm.EnterActionMode(file);
        Assert.True(vm.IsActionMode);
        var path = ((IndexEntry)file.Data!).Path;
        // Only the four actions for the selected file's path are compared, in this order.
        Assert.Equal([FileAction.CopyPath, FileAction.OpenFolder, FileAction.RunAsAdmin, FileAction.OpenTerminal],
            vm.Results.Select(i => Assert.IsType<FileActionData>(i.Data)).Where(a => a.Path == path).Select(a => a.Action));
        Assert.Equal("경로 복사", vm.SelectedItem!.Title);
        Assert.StartsWith(L10n.Get("action_breadcrumb"), vm.SelectedItem.Subtitle);

        vm.ExitActionMode();
        Assert.False(vm.IsActionMode);
        // Leaving action mode restores the earlier results, and a calculator result cannot enter
        // action mode.
        Assert.Same(file, Assert.Single(vm.Results));
        vm.InputText = "= 1+1";
        Assert.False(vm.CanEnterActionMode());
    }

    [Fact]
    public void MergeMarksTextClipboardEntries()
    {
        var launcher = new TestLauncher();
        var vm = new LauncherViewModel(launcher.Resolver, launcher.Settings);
        LauncherItem Entry(string text) => new(text, "", Data: new ClipboardEntry(text, DateTime.Now));
        var a = Entry("a");
        vm.ToggleMergeItem(a);
        vm.ToggleMergeItem(Entry("b"));
        // Only items holding a ClipboardEntry count. Toggling one again unmarks it, and OnShown
        // clears them all.
        vm.ToggleMergeItem(new LauncherItem("not an entry", ""));
        Assert.Equal(2, vm.MergeCount);
        vm.ToggleMergeItem(a);
        Assert.Equal(1, vm.MergeCount);
        vm.OnShown();
        Assert.Equal(0, vm.MergeCount);
    }
}
