using System;
using System.Runtime.InteropServices;

namespace TradeApp.Controls.Render;

internal static partial class VideoMemoryBudget
{
    private static readonly Guid DxgiFactory1Id = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid DxgiAdapter3Id = new("645967a4-1392-4310-a798-8053ce3e93fd");

    [LibraryImport("dxgi.dll")]
    private static unsafe partial int CreateDXGIFactory1(Guid* riid, void** factory);

    private static unsafe void* GetMethod(void* instance, int slot)
    {
        // Reads the COM vtable pointer at the start of the object and returns the function at that
        // slot index.
        void** table = *(void***)instance;
        return table[slot];
    }

    /// <summary>
    /// Fields are declared in the same order as DXGI_QUERY_VIDEO_MEMORY_INFO, four 64-bit values.
    /// </summary>
    private struct VideoMemoryInfo
    {
        public ulong Budget;
        public ulong CurrentUsage;
        public ulong AvailableForReservation;
        public ulong CurrentReservation;
    }
}
