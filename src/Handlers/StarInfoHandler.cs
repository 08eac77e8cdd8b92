/*
 * Adds the "*" prefix as a second way to get system information, forwarding every query and every
 * execution unchanged to a private SystemInfoHandler.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;

namespace PrideVio.Handlers
{
    /// <summary>
    /// * 전용 시스템 정보 핸들러 — SystemInfoHandler와 동일한 결과를 반환합니다.
    /// </summary>
    public class StarInfoHandler : IActionHandler
    {
        /// <summary>
        /// This one instance is created with the handler and reused for every call, so anything it
        /// keeps lasts between queries.
        /// </summary>
        private readonly SystemInfoHandler _inner = new();

        public string Prefix => "*";
        public PluginMetadata Metadata => new("StarInfo", "시스템 정보 빠른 조회 — * 단축키 (info와 동일)", "1.0",
            "Northwind", null);

        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
            => _inner.GetItemsAsync(query, ct);

        public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
            => _inner.ExecuteAsync(item, ct);
    }
}
