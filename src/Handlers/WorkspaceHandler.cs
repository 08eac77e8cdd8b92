/*
 * Manages saved window-layout profiles through the "!" prefix. GetItemsAsync splits the query into
 * a command word and arguments. It then either lists the profiles stored in settings or returns
 * items whose Data is a WorkspaceAction. Nothing changes until ExecuteAsync passes that action to
 * ContextManager, which saves, deletes, renames or restores the profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.Core;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers
{
    /// <summary>
    /// ! — 워크스페이스 프로필 / 컨텍스트 스냅샷 관리
    ///
    /// !               → 프로필 목록
    /// !save [이름]   → 현재 배치 저장
    /// !delete [이름]  → 프로필 삭제
    /// !rename 구이름 신이름 → 이름 변경
    /// !이름          → 프로필 복원
    /// </summary>
    public class WorkspaceHandler : IActionHandler
    {
        private readonly ContextManager  _context;
        private readonly SettingsService _settings;

        public WorkspaceHandler(ContextManager context, SettingsService settings)
        {
            _context  = context;
            _settings = settings;
        }

        public string Prefix => "!";
        public PluginMetadata Metadata => new("workspace", "워크스페이스", "1.0", "Northwind");

        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
        {
            // Splitting on spaces with empty entries removed means names cannot contain spaces,
            // and extra words are ignored: "rename a b c" uses only "a" and "b".
            var parts = query.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // ── 기본: 프로필 목록 ──────────────────────────────────
            if (parts.Length == 0 || string.IsNullOrEmpty(query))
            {
                // Listing items carry the profile object itself rather than a WorkspaceAction, so
                // choosing one makes ExecuteAsync do nothing.
                var items = _settings.Settings.Profiles
                    .Select(p => new LauncherItem(
                        $"!{p.Name}",
                        $"{p.Windows.Count}개 창  |  {p.CreatedAt:MM/dd HH:mm}",
                        Icon:  "\uE8A1",
                        Data:  p))
                    .ToList();

                if (items.Count == 0)
                    items.Add(new LauncherItem("저장된 프로필 없음",
                        "!save <이름> 으로 현재 배치를 저장하세요",
                        Icon: "\uE946"));

                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Command words are compared in lower case. Any query that is not a complete save,
            // delete or rename command, including "delete" with no name, falls through to the
            // restore search. That search matches the untrimmed query as a case-insensitive
            // substring of profile names.
            var cmd = parts[0].ToLowerInvariant();

            // ── !save [이름] ──────────────────────────────────────
            if (cmd == "save")
            {
                // A missing name becomes "default", and words after the name are dropped.
                var name = parts.Length > 1 ? parts[1] : "default";
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"현재 창 배치를 '{name}'으로 저장",
                        "Enter로 확인",
                        Icon: "\uE74E",
                        Data: new WorkspaceAction(WorkspaceActionType.Save, name))
                });
            }

            // ── !delete [이름] ────────────────────────────────────
            if (cmd == "delete" && parts.Length > 1)
            {
                // Reached only when a name follows "delete". The profile's existence is not
                // checked here; the name is passed to ContextManager as typed.
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"프로필 '{parts[1]}' 삭제",
                        "Enter로 확인 (되돌릴 수 없습니다)",
                        Icon: "\uE74D",
                        Data: new WorkspaceAction(WorkspaceActionType.Delete, parts[1]))
                });
            }

            // ── !rename 구이름 신이름 ─────────────────────────────
            if (cmd == "rename" && parts.Length > 2)
            {
                // Needs both names, so "rename old" alone falls through to the restore search.
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"프로필 '{parts[1]}' → '{parts[2]}'로 이름 변경",
                        "Enter로 확인",
                        Icon: "\uE8AC",
                        Data: new WorkspaceAction(WorkspaceActionType.Rename, parts[1], parts[2]))
                });
            }

            // ── !이름 (복원) ──────────────────────────────────────
            return Task.FromResult<IEnumerable<LauncherItem>>(
                _settings.Settings.Profiles
                    .Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Select(p => new LauncherItem(
                        $"!{p.Name} 복원",
                        $"{p.Windows.Count}개 창  |  {p.CreatedAt:MM/dd HH:mm}",
                        Icon: "\uE72C",
                        Data: new WorkspaceAction(WorkspaceActionType.Restore, p.Name))));
        }

        /// <summary>
        /// Restore is awaited and its message is logged. Save, delete and rename are synchronous
        /// ContextManager calls whose outcomes are not checked here.
        /// </summary>
        public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
        {
            // Items without a WorkspaceAction, such as listing entries or the empty-list hint,
            // return without doing anything.
            if (item.Data is not WorkspaceAction wsAct) return;

            switch (wsAct.Type)
            {
                case WorkspaceActionType.Restore:
                    var result = await _context.RestoreProfileAsync(wsAct.Name, ct);
                    LogService.Info("복원 결과: " + result.Message);
                    break;

                case WorkspaceActionType.Save:
                    _context.CaptureProfile(wsAct.Name);
                    break;

                case WorkspaceActionType.Delete:
                    _context.DeleteProfile(wsAct.Name);
                    break;

                case WorkspaceActionType.Rename:
                    // Only the rename command sets NewName, so a Rename action without it does
                    // nothing.
                    if (wsAct.NewName != null)
                        _context.RenameProfile(wsAct.Name, wsAct.NewName);
                    break;
            }
        }
    }
}
