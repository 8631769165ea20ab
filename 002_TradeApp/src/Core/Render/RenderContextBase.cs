using SkiaSharp;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.Render;

/// <summary>
/// Represents the base class for rendering contexts that provide drawing surfaces for content rendering operations.
/// </summary>
/// <remarks>RenderContextBase extends WindowDocument and implements IDisposable and IRenderContext to provide a
/// common foundation for rendering contexts that require a drawing surface. It manages the lifetime of the rendering
/// surface via the Dispose method, ensuring proper resource cleanup. Derived classes can use the Surface property to
/// access the underlying drawing surface for rendering operations.</remarks>
internal class RenderContextBase : WindowDocument, IDisposable, IRenderContext
{
    /// <summary>
    /// Gets or sets the surface used for rendering content in this rendering context.
    /// </summary>
    public SKSurface? Surface { get; set; }

    /// <summary>
    /// Releases all resources used by the object and related resources.
    /// </summary>
    /// <remarks>Call this method when the object is no longer needed to free both managed and unmanaged
    /// resources. After calling Dispose, the object should not be used.</remarks>
    public virtual void Dispose()
    {
        // The surface is disposed but the property is not cleared, so Surface still refers to the
        // disposed object after this call. A second call relies on SKSurface tolerating a repeated
        // Dispose.
        Surface?.Dispose();
    }
}
