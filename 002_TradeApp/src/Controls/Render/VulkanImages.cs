/*
 * Creates Vulkan images, each with its own device memory, through device functions looked up once
 * in the constructor, and destroys them only after a delay. Create picks a memory type from the
 * physical device properties read at construction, then allocates and binds the memory. If a step
 * fails, it undoes the work already done. Release queues an image with a timestamp, and
 * DestroyReleased later frees the queued images that have waited at least a second, or all of
 * them. The pending list is the state these methods share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Avalonia.Vulkan;

namespace TradeApp.Controls.Render;

internal sealed unsafe class VulkanImages
{
  internal const uint Format = 37;

  internal const uint Tiling = 0;

  internal const uint Usage = 23;

  internal const uint LayoutUndefined = 0;

  internal const uint LayoutColorAttachment = 2;

  internal const uint LayoutShaderReadOnly = 5;

  /// <summary>
  /// Stopwatch ticks per second, so a timestamp difference below this value means less than a
  /// second has passed.
  /// </summary>
  private static readonly long TimestampFrequency = Stopwatch.Frequency;

  private readonly IVulkanDevice device;

  private readonly VkMemoryProperties memory;

  /// <summary>
  /// Released images paired with the Stopwatch timestamp of their release, waiting for
  /// DestroyReleased.
  /// </summary>
  private readonly List<(VulkanImage, long)> pending = new();

  /// <summary>
  /// Raw Vulkan entry points; the first argument is the device handle, and every call passes 0 for
  /// the allocator argument.
  /// </summary>
  private readonly delegate* unmanaged<nint, VkImageCreateInfo*, nint, ulong*, int> createImage;

  private readonly delegate* unmanaged<nint, ulong, nint, void> destroyImage;

  private readonly delegate* unmanaged<nint, ulong, VkMemoryRequirements*, void> imageRequirements;

  private readonly delegate* unmanaged<nint, VkMemoryAllocateInfo*, nint, ulong*, int> allocateMemory;

  private readonly delegate* unmanaged<nint, ulong, nint, void> freeMemory;

  private readonly delegate* unmanaged<nint, ulong, ulong, ulong, int> bindImageMemory;

  internal VulkanImages(IVulkanDevice device)
  {
    this.device = device;
    // Each lookup throws if the device returns no address, so a constructed object has all six
    // pointers set.
    createImage = (delegate* unmanaged<nint, VkImageCreateInfo*, nint, ulong*, int>)Resolve("vkCreateImage");
    destroyImage = (delegate* unmanaged<nint, ulong, nint, void>)Resolve("vkDestroyImage");
    imageRequirements = (delegate* unmanaged<nint, ulong, VkMemoryRequirements*, void>)Resolve("vkGetImageMemoryRequirements");
    allocateMemory = (delegate* unmanaged<nint, VkMemoryAllocateInfo*, nint, ulong*, int>)Resolve("vkAllocateMemory");
    freeMemory = (delegate* unmanaged<nint, ulong, nint, void>)Resolve("vkFreeMemory");
    bindImageMemory = (delegate* unmanaged<nint, ulong, ulong, ulong, int>)Resolve("vkBindImageMemory");
    // The memory properties are asked of the instance, since they belong to the physical device.
    nint properties = device.Instance.GetInstanceProcAddress(device.Instance.Handle, "vkGetPhysicalDeviceMemoryProperties");
    if (properties == 0) throw new InvalidOperationException("vkGetPhysicalDeviceMemoryProperties is not available");
    VkMemoryProperties value;
    ((delegate* unmanaged<nint, VkMemoryProperties*, void>)properties)(device.PhysicalDeviceHandle, &value);
    memory = value;
  }

  /// <summary>
  /// Number of released images still waiting to be destroyed.
  /// </summary>
  internal int ReleasedCount => pending.Count;

  /// <summary>
  /// Creates a 2D RGBA8 image in device local memory, in the undefined layout.
  /// </summary>
  internal VulkanImage Create(int width, int height)
  {
    var info = new VkImageCreateInfo
    {
      sType = 14,
      imageType = 1,
      format = Format,
      width = (uint)width,
      height = (uint)height,
      depth = 1,
      mipLevels = 1,
      arrayLayers = 1,
      samples = 1,
      tiling = Tiling,
      usage = Usage,
      initialLayout = LayoutUndefined
    };
    ulong image;
    // A failure here throws before the try, when there is nothing yet to clean up.
    Check(createImage(device.Handle, &info, 0, &image), "vkCreateImage");
    ulong allocated = 0;
    try
    {
      VkMemoryRequirements requirements;
      imageRequirements(device.Handle, image, &requirements);
      // memoryTypeBits marks the memory types the image may use, and Memory chooses among them.
      var allocation = new VkMemoryAllocateInfo { sType = 5, allocationSize = requirements.size, memoryTypeIndex = Memory(requirements.memoryTypeBits) };
      Check(allocateMemory(device.Handle, &allocation, 0, &allocated), "vkAllocateMemory");
      Check(bindImageMemory(device.Handle, image, allocated, 0), "vkBindImageMemory");
      return new VulkanImage(image, allocated, requirements.size, width, height);
    }
    catch
    {
      destroyImage(device.Handle, image, 0);
      // Memory is freed only when the allocation produced a handle; a failed type choice or
      // allocation leaves allocated at 0.
      if (allocated != 0) freeMemory(device.Handle, allocated, 0);
      throw;
    }
  }

  /// <summary>
  /// Destroys the images released at least a second ago, when the GPU no longer reads them, or
  /// every released image when all is set.
  /// </summary>
  internal void DestroyReleased(bool all = false)
  {
    long now = Stopwatch.GetTimestamp();
    // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
    for (int i = pending.Count - 1; i >= 0; i--)
    {
      var (image, releasedAt) = pending[i];
      // E.g. with a frequency of 10,000,000, an image released 9,000,000 ticks ago stays queued
      // unless all is set.
      if (!all && now - releasedAt < TimestampFrequency) continue;
      destroyImage(device.Handle, image.Image, 0);
      freeMemory(device.Handle, image.Memory, 0);
      pending.RemoveAt(i);
    }
  }

  /// <summary>
  /// Release only queues the image; its image and memory handles stay valid until DestroyReleased
  /// frees them.
  /// </summary>
  internal void Release(VulkanImage image) =>
    pending.Add((image, Stopwatch.GetTimestamp()));

  private static void Check(int result, string operation)
  {
    if (result != 0) throw new InvalidOperationException($"{operation} failed: {result}");
  }

  private nint Resolve(string name)
  {
    nint value = device.Instance.GetDeviceProcAddress(device.Handle, name);
    return value != 0 ? value : throw new InvalidOperationException(name + " is not available");
  }

  /// <summary>
  /// Returns the first memory type that the image allows and whose property flags have the lowest
  /// bit set; e.g. types 0b0110 allows types 1 and 2, and if only type 2 has that bit, the result
  /// is 2.
  /// </summary>
  private uint Memory(uint types)
  {
    for (uint i = 0; i < memory.memoryTypeCount; i++)
      if ((types & 1 << (int)i) is not 0
       && (memory[i] & 1) is not 0) return i;
    throw new InvalidOperationException("No device local memory for the image");
  }

  /// <summary>
  /// These sequential layouts match the Vulkan structs field by field, with nint for pointers, so
  /// the driver can read and write them in place.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct VkMemoryProperties
  {
    public uint memoryTypeCount;

    public MemoryTypes memoryTypes;

    public uint memoryHeapCount;

    public MemoryHeaps memoryHeaps;

    /// <summary>
    /// Each memory type takes two uints, property flags then heap index, so element i*2 holds the
    /// flags of type i.
    /// </summary>
    public readonly uint this[uint i] => memoryTypes[(int)i * 2];
  }

  /// <summary>
  /// 64 uints hold 32 memory types of two uints each.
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

  /// <summary>
  /// Reserves 256 bytes for the heap entries, so that the struct is as large as the block the
  /// driver fills.
  /// </summary>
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
