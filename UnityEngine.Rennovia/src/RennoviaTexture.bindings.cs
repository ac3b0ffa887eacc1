/*
 * Wraps a native texture handle for an Android virtual display and defines the lifecycle states
 * and event payload reported for Android packages. A RennoviaTexture keeps one raw pointer that
 * all of its extern properties read through. UpdatePtr can swap that pointer in place, and Dispose
 * only sets it to zero.
 */
using System;
using UnityEngine;
using System.Runtime.CompilerServices;
using UnityEngine.Bindings;
using UnityEngine.Internal;

namespace UnityEngine
{
    [NativeHeader("Modules/EmbeddedLinuxApi/RennoviaTexture.bindings.h")]
    [NativeConditional("PLATFORM_EMBEDDED_LINUX")]
    [ExcludeFromDocs]
    public class RennoviaTexture : IDisposable
    {
        /// <summary>
        /// UpdatePtr replaces this handle, so one object can follow a fresh native texture without
        /// being recreated.
        /// </summary>
        internal IntPtr m_Ptr;

        internal RennoviaTexture(IntPtr ptr)
        {
            m_Ptr = ptr;
        }

        [NativeMethod("DisplayId", IsThreadSafe = true)]
        extern public uint displayId { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        [NativeMethod("Width", IsThreadSafe = true)]
        extern public int width { [MethodImpl(MethodImplOptions.InternalCall)]  get; }

        [NativeMethod("Height", IsThreadSafe = true)]
        extern public int height { [MethodImpl(MethodImplOptions.InternalCall)]  get; }

        [NativeMethod("TouchId", IsThreadSafe = true)]
        extern public int touchId { [MethodImpl(MethodImplOptions.InternalCall)]  get; }

        [NativeMethod("TouchRegionWidth", IsThreadSafe = true)]
        extern public int touchRegionWidth { [MethodImpl(MethodImplOptions.InternalCall)]  get; }

        [NativeMethod("TouchRegionHeight", IsThreadSafe = true)]
        extern public int touchRegionHeight { [MethodImpl(MethodImplOptions.InternalCall)]  get; }

        public void Dispose()
        {
            m_Ptr = IntPtr.Zero;
        }

        internal void UpdatePtr(IntPtr ptr)
        {
            m_Ptr = ptr;
        }
    }

    /// <summary>
    /// Represents an Android lifecycle state emitted by the RENNOVIA proxy.
    /// </summary>
    public enum RennoviaAppState
    {
        /// <summary>
        /// ToState maps any code outside 1 to 8 here, so 0, 9 and -1 all become Unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Installed must stay the lowest real state because ToState uses it as the lower bound.
        /// </summary>
        Installed = 1,
        Updated = 2,
        Uninstalled = 3,
        Crashed = 4,
        Started = 5,
        Stopped = 6,
        Foreground = 7,
        /// <summary>
        /// Background must stay the highest value because ToState uses it as the upper bound. A
        /// state added after it would arrive as Unknown.
        /// </summary>
        Background = 8
    }

    /// <summary>
    /// Data payload describing an Android package lifecycle transition.
    /// </summary>
    public struct RennoviaAppLifecycleEvent
    {
        public string PackageName;
        /// <summary>
        /// ToState has already range-checked this value before the event is raised.
        /// </summary>
        public RennoviaAppState State;
        public int DisplayId;
        public ulong TimestampMs;
    }
}
