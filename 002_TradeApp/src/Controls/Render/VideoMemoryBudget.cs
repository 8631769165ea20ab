using System;
using System.Runtime.InteropServices;

namespace TradeApp.Controls.Render;

internal static partial class VideoMemoryBudget
{
    private static readonly Guid DxgiFactory1Id = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid DxgiAdapter3Id = new("645967a4-1392-4310-a798-8053ce3e93fd");

    [LibraryImport("dxgi.dll")]
    private static unsafe partial int CreateDXGIFactory1(Guid* riid, void** factory);

    /// <summary>
    /// The video memory the process uses on an adapter and the budget the system gives it there,
    /// from DXGI (IDXGIAdapter3.QueryVideoMemoryInfo, local segment). The adapter is chosen by its
    /// LUID; 0 takes the first adapter. Null where DXGI is not there (outside Windows) or the
    /// adapter is not found.
    /// </summary>
    internal static unsafe VideoMemoryUse? Query(long adapterLuid)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        void* factory = null;
        try
        {
            var factoryId = DxgiFactory1Id;
            if (CreateDXGIFactory1(&factoryId, &factory) < 0)
                return null;

            // IDXGIFactory1.EnumAdapters1 is slot 12; IDXGIAdapter1.GetDesc1 is slot 10.
            var enumAdapters = (delegate* unmanaged[Stdcall]<void*, uint, void**, int>)GetMethod(factory, 12);
            for (uint i = 0; ; i++)
            {
                void* adapter = null;
                if (enumAdapters(factory, i, &adapter) < 0)
                    return null;
                try
                {
                    var desc = stackalloc byte[DescriptionSize];
                    var getDesc = (delegate* unmanaged[Stdcall]<void*, byte*, int>)GetMethod(adapter, 10);
                    if (getDesc(adapter, desc) < 0 || (adapterLuid != 0 && *(long*)(desc + LuidOffset) != adapterLuid))
                        continue;

                    // IUnknown.QueryInterface is slot 0; IDXGIAdapter3.QueryVideoMemoryInfo is slot 14.
                    void* adapter3 = null;
                    var adapter3Id = DxgiAdapter3Id;
                    var queryInterface = (delegate* unmanaged[Stdcall]<void*, Guid*, void**, int>)GetMethod(adapter, 0);
                    if (queryInterface(adapter, &adapter3Id, &adapter3) < 0)
                        return null;
                    try
                    {
                        VideoMemoryInfo info;
                        var queryInfo = (delegate* unmanaged[Stdcall]<void*, uint, int, VideoMemoryInfo*, int>)GetMethod(adapter3, 14);
                        return queryInfo(adapter3, 0, 0, &info) < 0 ? null : new VideoMemoryUse((long)info.CurrentUsage, (long)info.Budget);
                    }
                    finally
                    {
                        Release(adapter3);
                    }
                }
                finally
                {
                    Release(adapter);
                }
            }
        }
        finally
        {
            if (factory != null)
                Release(factory);
        }
    }

    /// <summary>
    /// DXGI_ADAPTER_DESC1: a 128-character description, four 32-bit ids, three sizes, then the
    /// adapter LUID and the flags.
    /// </summary>
    private const int LuidOffset = 256 + 16 + 24;
    private const int DescriptionSize = LuidOffset + 8 + 4;

    private static unsafe void Release(void* instance) =>
        ((delegate* unmanaged[Stdcall]<void*, uint>)GetMethod(instance, 2))(instance);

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
