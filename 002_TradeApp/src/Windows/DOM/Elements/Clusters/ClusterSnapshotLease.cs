/*
 * Releases one reader of a cluster snapshot on dispose. It does not add one, so AddReader must be
 * called before a lease is handed out.
 */
namespace TradeApp.Windows.DOM.Elements.Clusters
{
    internal readonly struct ClusterSnapshotLease : System.IDisposable
    {
        private readonly ClusterSnapshot _snapshot;

        internal ClusterSnapshotLease(ClusterSnapshot snapshot)
        {
            _snapshot = snapshot;
        }

        internal ClusterSnapshot Snapshot => _snapshot;

        public void Dispose()
        {
            // A default lease has no snapshot and disposes as a no-op.
            Snapshot?.ReleaseReader();
        }
    }
}
