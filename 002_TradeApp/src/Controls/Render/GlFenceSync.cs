using System;
using Avalonia.OpenGL;

namespace TradeApp.Controls.Render;

/// <summary>
/// GL fence objects of one GL interface: the writer signals a fence after its commands, and the
/// reader's context waits for it on the GPU before it uses the shared texture. A zero handle
/// means no fence, so waiting on or deleting it does nothing.
/// </summary>
internal sealed unsafe class GlFenceSync
{
    private const uint SyncGpuCommandsComplete = 0x9117;

    private const ulong TimeoutIgnored = ulong.MaxValue;

    private readonly GlInterface gl;

    private readonly delegate* unmanaged<uint, uint, nint> fenceSync;

    private readonly delegate* unmanaged<nint, uint, ulong, void> waitSync;

    private readonly delegate* unmanaged<nint, void> deleteSync;

    internal GlFenceSync(GlInterface gl)
    {
        this.gl = gl;
        fenceSync = (delegate* unmanaged<uint, uint, nint>)Resolve(gl, "glFenceSync");
        waitSync = (delegate* unmanaged<nint, uint, ulong, void>)Resolve(gl, "glWaitSync");
        deleteSync = (delegate* unmanaged<nint, void>)Resolve(gl, "glDeleteSync");
    }

    /// <summary>
    /// The fence is flushed at once so that a wait from another context can see it.
    /// </summary>
    internal nint Signal()
    {
        var sync = fenceSync(SyncGpuCommandsComplete, 0);
        gl.Flush();
        return sync;
    }

    internal void Wait(nint sync)
    {
        if (sync != 0) waitSync(sync, 0, TimeoutIgnored);
    }

    internal void Delete(nint sync)
    {
        if (sync != 0) deleteSync(sync);
    }

    private static nint Resolve(GlInterface gl, string name)
    {
        var address = gl.GetProcAddress(name);
        return address != 0 ? address : throw new InvalidOperationException(name + " is not available");
    }
}
