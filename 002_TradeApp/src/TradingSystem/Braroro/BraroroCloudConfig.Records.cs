/*
 * Private records for the cloud config: a section snapshot holding items, an optional version and
 * a levels revision, plus upload and load requests that each carry a generation, account and
 * section flags.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig {
    private sealed partial record SectionSnapshot<TItem>(List<TItem> Items, long? Version, long LevelsRevision);

    private sealed record SnapshotUpload(int Generation, string Account, BraroroCloudConfigSectionType Sections, bool MergeLevels) {
        /// <summary>
        /// Each request gets its own completion source, and awaiting callers resume asynchronously
        /// rather than inline on the completer's thread.
        /// </summary>
        internal TaskCompletionSource<bool> SnapshotUploadedTask { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed record SnapshotLoad(int Generation, string Account, BraroroCloudConfigSectionType Sections) {
        /// <summary>
        /// Completed with the full sync result once this load finishes.
        /// </summary>
        internal TaskCompletionSource<BraroroCloudConfigFullSyncResult> SnapshotLoadedTask { get; } = new TaskCompletionSource<BraroroCloudConfigFullSyncResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
