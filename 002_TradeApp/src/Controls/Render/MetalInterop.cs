/*
 * Creates Metal devices, command queues, events and textures, and submits event waits and signals,
 * by sending Objective-C messages through libobjc. The class handle and selector handles are
 * resolved once, when the class is first used, by passing UTF-8 copies of their names to the
 * runtime. NewTexture builds a temporary descriptor, sets its fields, asks the device for a
 * texture and releases the descriptor. SubmitWait and SubmitSignal each get a fresh command buffer
 * inside an autorelease pool, encode one event operation and commit it. Handles from the "new"
 * methods are meant to be passed to Release.
 */
using System;
using System.Runtime.InteropServices;

namespace TradeApp.Controls.Render {
    internal static class MetalInterop {
        /// <summary>
        /// The static initializers run in declaration order before any member is first used, so
        /// every handle is ready before the first message is sent.
        /// </summary>
        private static readonly IntPtr texture_descriptor_class = GetClass("MTLTextureDescriptor");
        private static readonly IntPtr new_selector = GetSelector("new");
        private static readonly IntPtr release_selector = GetSelector("release");
        private static readonly IntPtr new_command_queue_selector = GetSelector("newCommandQueue");
        private static readonly IntPtr new_event_selector = GetSelector("newEvent");
        private static readonly IntPtr set_pixel_format_selector = GetSelector("setPixelFormat:");
        private static readonly IntPtr set_width_selector = GetSelector("setWidth:");
        private static readonly IntPtr set_height_selector = GetSelector("setHeight:");
        private static readonly IntPtr set_usage_selector = GetSelector("setUsage:");
        private static readonly IntPtr set_storage_mode_selector = GetSelector("setStorageMode:");
        private static readonly IntPtr new_texture_with_descriptor_selector = GetSelector("newTextureWithDescriptor:");
        private static readonly IntPtr command_buffer_selector = GetSelector("commandBuffer");
        private static readonly IntPtr encode_wait_for_event_selector = GetSelector("encodeWaitForEvent:value:");
        private static readonly IntPtr encode_signal_event_selector = GetSelector("encodeSignalEvent:value:");
        private static readonly IntPtr commit_selector = GetSelector("commit");

        [DllImport("/System/Library/Frameworks/Metal.framework/Metal")]
        private static extern IntPtr MTLCreateSystemDefaultDevice();

        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern IntPtr objc_getClass(IntPtr name);

        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern IntPtr sel_registerName(IntPtr name);

        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern IntPtr objc_autoreleasePoolPush();

        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern void objc_autoreleasePoolPop(IntPtr pool);

        /// <summary>
        /// Each objc_msgSend overload fixes one native call shape: object arguments are IntPtr,
        /// unsigned integer setters take nuint, and the event methods take an object plus a 64-bit
        /// value.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg1);

        /// <summary>
        /// Declared void because the setters sent through this overload return nothing.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern void objc_msgSend(IntPtr receiver, IntPtr selector, nuint value);

        [DllImport("/usr/lib/libobjc.A.dylib")]
        private static extern void objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg1, ulong value);

        internal static IntPtr CreateSystemDefaultDevice() => MTLCreateSystemDefaultDevice();

        internal static IntPtr NewCommandQueue(IntPtr device) => objc_msgSend(device, new_command_queue_selector);

        internal static IntPtr NewEvent(IntPtr device) => objc_msgSend(device, new_event_selector);

        internal static IntPtr NewTexture(IntPtr device, int width, int height) {
            // Sending "new" to the descriptor class returns an owned instance, so it has to be
            // released in the finally block below.
            var descriptor = objc_msgSend(texture_descriptor_class, new_selector);
            // This check is outside the try block, so a failed allocation throws before any
            // release is attempted.
            if (descriptor == IntPtr.Zero)
                throw new InvalidOperationException("Unable to create Metal texture descriptor");

            try {
                objc_msgSend(descriptor, set_pixel_format_selector, (nuint) 70);
                objc_msgSend(descriptor, set_width_selector, (nuint) width);
                objc_msgSend(descriptor, set_height_selector, (nuint) height);
                // The flags are combined with bitwise OR, so the value sent is 5.
                objc_msgSend(descriptor, set_usage_selector, (nuint) (1 | 4));
                objc_msgSend(descriptor, set_storage_mode_selector, (nuint) 2);
                // The device returns an owned texture, which is handed to the caller unreleased;
                // only the descriptor is released here.
                var texture = objc_msgSend(device, new_texture_with_descriptor_selector, descriptor);
                if (texture == IntPtr.Zero)
                    throw new InvalidOperationException("Unable to create Metal texture");
                return texture;
            }
            finally {
                // This runs whether the texture was created or an exception was thrown, so the
                // descriptor is released on every path.
                Release(descriptor);
            }
        }

        /// <summary>
        /// The command buffer waits on the GPU until the event reaches the value. Work committed to
        /// the same queue afterwards is held back behind it.
        /// </summary>
        internal static void SubmitWait(IntPtr queue, IntPtr metalEvent, ulong value) => SubmitWithEvent(queue, encode_wait_for_event_selector, metalEvent, value);

        /// <summary>
        /// When the GPU reaches this command buffer, it sets the event to the value.
        /// </summary>
        internal static void SubmitSignal(IntPtr queue, IntPtr metalEvent, ulong value) => SubmitWithEvent(queue, encode_signal_event_selector, metalEvent, value);

        internal static void Release(IntPtr instance) {
            // Zero handles are skipped, so callers can release handles that were never created.
            if (instance != IntPtr.Zero)
                objc_msgSend(instance, release_selector);
        }

        internal static IntPtr PushAutoreleasePool() => objc_autoreleasePoolPush();

        internal static void PopAutoreleasePool(IntPtr pool) => objc_autoreleasePoolPop(pool);

        /// <summary>
        /// The command buffer from "commandBuffer" is not a "new" object, so it is not released
        /// directly. It is left to the pool pushed here, which is popped only after the buffer has
        /// been committed.
        /// </summary>
        private static void SubmitWithEvent(IntPtr queue, IntPtr selector, IntPtr metalEvent, ulong value) {
            var pool = PushAutoreleasePool();
            try {
                var commandBuffer = objc_msgSend(queue, command_buffer_selector);
                if (commandBuffer == IntPtr.Zero)
                    throw new InvalidOperationException("Unable to create Metal command buffer");

                // The selector is either the wait or the signal selector; both take the event and
                // the value.
                objc_msgSend(commandBuffer, selector, metalEvent, value);
                objc_msgSend(commandBuffer, commit_selector);
            }
            finally {
                // Popping in the finally block drains the pool even when getting the command
                // buffer fails and an exception is thrown.
                PopAutoreleasePool(pool);
            }
        }

        private static IntPtr GetClass(string name) => UseUtf8String(name, nativeName => objc_getClass(nativeName));

        private static IntPtr GetSelector(string name) => UseUtf8String(name, nativeName => sel_registerName(nativeName));

        /// <summary>
        /// The unmanaged UTF-8 copy exists only for the duration of the action and is freed even if
        /// the action throws, so the callbacks must not keep the pointer.
        /// </summary>
        private static IntPtr UseUtf8String(string value, Func<IntPtr, IntPtr> action) {
            var nativeString = Marshal.StringToCoTaskMemUTF8(value);
            try {
                return action(nativeString);
            }
            finally {
                Marshal.FreeCoTaskMem(nativeString);
            }
        }
    }
}
