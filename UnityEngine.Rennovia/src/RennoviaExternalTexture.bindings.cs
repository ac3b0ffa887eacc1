using System;
using System.Runtime.CompilerServices;
using UnityEngine.Bindings;
using UnityEngine.Scripting;

namespace UnityEngine
{
    /// <summary>
    /// Provides access and control over RENNOVIA Android virtual apps.
    ///
    /// This API delegates all Android interactions to a lightweight proxy service
    /// running on the device.
    /// </summary>
    [NativeHeader("Modules/EmbeddedLinuxApi/RennoviaExternalTexture.bindings.h")]
    [NativeConditional("PLATFORM_EMBEDDED_LINUX")]
    public static class RennoviaExternalTexture
    {
        /// <summary>
        /// Starts the RENNOVIA proxy service.
        /// </summary>
        /// <returns>True if the proxy service started successfully, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        public static extern bool StartProxyService();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern IntPtr GetRennoviaTextureInternal(string packageName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern IntPtr GetRennoviaTexturePtrInternal(string packageName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern IntPtr GetRennoviaTextureByVdInternal(int id);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern IntPtr GetRennoviaTexturePtrByVdInternal(int vd);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern void ProcessTouchesInternal(string packageName, string touches);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        public static extern int GetVirtualDisplayCount();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern void StartAppInternal(string packageName, int displayId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern void StopAppInternal(string packageName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern void RequestInstalledPackageList(bool thirdpartyOnly);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [ThreadSafe]
        internal static extern void RequestAppState(string packageName);

        internal static IntPtr GetRennoviaTexture(string packageName)
        {
            return GetRennoviaTextureInternal(packageName);
        }

        internal static RennoviaTexture GetRennoviaTextureObject(string packageName)
        {
            IntPtr ptr = GetRennoviaTexturePtrInternal(packageName);
            // A zero pointer yields null rather than a wrapper with no native object behind it, so
            // callers must check for null.
            return ptr != IntPtr.Zero ? new RennoviaTexture(ptr) : null;
        }

        internal static IntPtr GetRennoviaTextureByVd(int vd)
        {
            return GetRennoviaTextureByVdInternal(vd);
        }

        internal static RennoviaTexture GetRennoviaTextureObjectByVd(int vd)
        {
            IntPtr ptr = GetRennoviaTexturePtrByVdInternal(vd);
            return ptr != IntPtr.Zero ? new RennoviaTexture(ptr) : null;
        }

        /// <summary>
        /// Repoints an existing wrapper instead of allocating a new one. A null target is ignored.
        /// The fetched pointer is stored even when it is zero.
        /// </summary>
        internal static void RefreshTexturePtr(RennoviaTexture target, string packageName)
        {
            if (target == null)
                return;

            target.UpdatePtr(GetRennoviaTexturePtrInternal(packageName));
        }

        /// <summary>
        /// Same as RefreshTexturePtr, but keyed by virtual display id instead of package name.
        /// </summary>
        internal static void RefreshTexturePtrByVd(RennoviaTexture target, int vd)
        {
            if (target == null)
                return;

            target.UpdatePtr(GetRennoviaTexturePtrByVdInternal(vd));
        }

        internal static void ProcessTouches(string packageName, string touches)
        {
            ProcessTouchesInternal(packageName, touches);
        }

        /// <summary>
        /// Launches an installed Android application inside the proxied virtual display.
        /// </summary>
        /// <param name="packageName">Android package identifier to launch.</param>
        /// <param name="displayId">RENNOVIA virtual display identifier to launch on.</param>
        public static void StartApp(string packageName, int displayId)
        {
            StartAppInternal(packageName, displayId);
        }

        /// <summary>
        /// Stops the currently running Android application identified by the package name.
        /// </summary>
        /// <param name="packageName">Android package identifier to stop.</param>
        public static void StopApp(string packageName)
        {
            StopAppInternal(packageName);
        }

        /// <summary>
        /// Raised when the proxy delivers an installed package list. The boolean indicates whether
        /// the request requested third-party apps only.
        /// </summary>
        internal static event Action<bool, string> PackageListReceived;

        /// <summary>
        /// Called from native code. The attribute keeps it from being stripped, so its name and
        /// parameters must stay in step with the native caller.
        /// </summary>
        [RequiredByNativeCode]
        internal static void ForwardPackageListFromNative(bool thirdpartyOnly, string packageList)
        {
            // A null list from native is passed on as an empty string, so subscribers never
            // receive null. If nobody is subscribed, the list is dropped.
            PackageListReceived?.Invoke(thirdpartyOnly, packageList ?? string.Empty);
        }

        /// <summary>
        /// Raised when an Android package receives a lifecycle event.
        /// </summary>
        public static event Action<RennoviaAppLifecycleEvent> StateChanged;

        /// <summary>
        /// Raised when the proxy delivers the current lifecycle state for a package.
        /// </summary>
        internal static event Action<string, RennoviaAppState> AppStateReceived;

        /// <summary>
        /// Maps a native state code to the enum, accepting only the range Installed..Background.
        /// Any other code, such as 0, -1 or 9, becomes Unknown, so a state added after Background
        /// needs this upper bound moved.
        /// </summary>
        private static RennoviaAppState ToState(int stateCode)
        {
            if (stateCode < (int)RennoviaAppState.Installed || stateCode > (int)RennoviaAppState.Background)
                return RennoviaAppState.Unknown;
            return (RennoviaAppState)stateCode;
        }

        /// <summary>
        /// Invoked by native code for each lifecycle transition. The raw state code is normalized
        /// through ToState before subscribers see it.
        /// </summary>
        [RequiredByNativeCode]
        internal static void ForwardStateFromNative(string packageName, int stateCode, int displayId, ulong timestampMs)
        {
            RennoviaAppLifecycleEvent lifecycleEvent = new RennoviaAppLifecycleEvent
            {
                PackageName = packageName,
                State = ToState(stateCode),
                DisplayId = displayId,
                TimestampMs = timestampMs
            };

            StateChanged?.Invoke(lifecycleEvent);
        }

        /// <summary>
        /// Invoked by native code. Codes outside the known range reach subscribers as Unknown.
        /// </summary>
        [RequiredByNativeCode]
        internal static void ForwardAppStateFromNative(string packageName, int stateCode)
        {
            AppStateReceived?.Invoke(packageName, ToState(stateCode));
        }
    }
}
