/*
 * Carries a Vulkan image handle, its memory handle and size, and its width and height.
 */
namespace TradeApp.Controls.Render;

internal sealed record VulkanImage(ulong Image, ulong Memory, ulong MemorySize, int Width, int Height);
