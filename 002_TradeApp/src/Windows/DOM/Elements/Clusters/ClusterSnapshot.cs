/*
 * A reusable buffer of cluster elements with a count of filled slots. It keeps a reader count
 * changed through interlocked operations, so code can see whether any reader still holds the
 * buffer before reusing it.
 */
namespace TradeApp.Windows.DOM.Elements.Clusters
{
    internal sealed class ClusterSnapshot
    {
        private int _readerCount;

        public ClusterSnapshot(int capacity)
        {
            Items = new ClusterElements[capacity];
            Count = 0;
        }

        public ClusterElements[] Items { get; set; }

        public int Count { get; set; }

        internal bool HasReaders => System.Threading.Volatile.Read(ref _readerCount) != 0;

        public void Clear()
        {
            // Clears the whole array, not only the first Count slots.
            System.Array.Clear(Items, 0, Items.Length);
            Count = 0;
        }

        internal void AddReader()
        {
            System.Threading.Interlocked.Increment(ref _readerCount);
        }

        internal void ReleaseReader()
        {
            System.Threading.Interlocked.Decrement(ref _readerCount);
        }
    }
}
