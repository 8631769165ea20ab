using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Avalonia.Vulkan;

namespace TradeApp.Controls.Render;

/// <summary>
/// Holds the GPU images released for reuse, each with the time it was released.
/// </summary>
internal sealed unsafe class VulkanImages
{
  internal const uint Format = 37;

  internal const uint Tiling = 0;

  internal const uint Usage = 23;

  internal const uint LayoutUndefined = 0;

  internal const uint LayoutColorAttachment = 2;

  internal const uint LayoutShaderReadOnly = 5;

  private static readonly long TimestampFrequency = Stopwatch.Frequency;

  private readonly IVulkanDevice device;

  private readonly VkMemoryProperties memory;

  private readonly List<(VulkanImage, long)> pending = new();

  internal int ReleasedCount => pending.Count;

  /// <summary>
  /// Records the release time in Stopwatch ticks so a later check can tell how long an image has
  /// waited in the pending list.
  /// </summary>
  internal void Release(VulkanImage image) =>
    pending.Add((image, Stopwatch.GetTimestamp()));

  private static void Check(int result, string operation)
  {
    // A Vulkan result of zero means success. Any other value becomes an exception that carries the
    // operation name and the raw code.
    if (result != 0) throw new InvalidOperationException($"{operation} failed: {result}");
  }

  private nint Resolve(string name)
  {
    nint value = device.Instance.GetDeviceProcAddress(device.Handle, name);
    // A zero address means the device does not expose the function, so it fails here rather than
    // at the first call through a null pointer.
    return value != 0 ? value : throw new InvalidOperationException(name + " is not available");
  }

  /// <summary>
  /// Returns the lowest memory type index whose bit is set in the allowed mask and whose property
  /// flags have bit 0 set. For example, a mask of 0b0110 allows only types 1 and 2.
  /// </summary>
  private uint Memory(uint types)
  {
    for (uint i = 0; i < memory.memoryTypeCount; i++)
      if ((types & 1 << (int)i) is not 0
       && (memory[i] & 1) is not 0) return i;
    throw new InvalidOperationException("No device local memory for the image");
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct VkMemoryProperties
  {
    public uint memoryTypeCount;

    public MemoryTypes memoryTypes;

    public uint memoryHeapCount;

    public MemoryHeaps memoryHeaps;

    /// <summary>
    /// Each memory type takes two uints, its property flags and then its heap index, so type i
    /// starts at element i * 2.
    /// </summary>
    public readonly uint this[uint i] => memoryTypes[(int)i * 2];
  }

  /// <summary>
  /// Room for 32 memory types of two uints each.
  /// </summary>
  [InlineArray(64)]
  private struct MemoryTypes
  {
    private uint value;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct VkImageCreateInfo
  {
    public int sType;

    public nint next;

    public uint flags;

    public uint imageType;

    public uint format;

    public uint width;

    public uint height;

    public uint depth;

    public uint mipLevels;

    public uint arrayLayers;

    public uint samples;

    public uint tiling;

    public uint usage;

    public uint sharingMode;

    public uint queueFamilyCount;

    public nint queueFamilies;

    public uint initialLayout;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct VkMemoryRequirements
  {
    public ulong size;

    public ulong alignment;

    public uint memoryTypeBits;
  }

  [InlineArray(32)]
  private struct MemoryHeaps
  {
    private ulong element;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct VkMemoryAllocateInfo
  {
    public int sType;

    public nint next;

    public ulong allocationSize;

    public uint memoryTypeIndex;
  }
}
