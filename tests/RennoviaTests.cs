/*
 * Checks the C# side of the RENNOVIA calls: how the native forwarders map state codes and null
 * lists before raising their static events, that the refresh calls accept a null target, and that
 * disposing a texture zeros its pointer. Handlers are added in try and removed in finally so the
 * static events keep no subscribers between tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The RENNOVIA rules that live in C# alone (no device host needed); the paths through the internal calls
    // run under the host in tests/rennovia-host.
    public class RennoviaTests
    {
        [Theory]
        [InlineData(0, RennoviaAppState.Unknown)]
        [InlineData(-1, RennoviaAppState.Unknown)]
        [InlineData(9, RennoviaAppState.Unknown)]
        [InlineData(1, RennoviaAppState.Installed)]
        [InlineData(5, RennoviaAppState.Started)]
        [InlineData(8, RennoviaAppState.Background)]
        public void StateCodesOutsideOneToEightBecomeUnknown(int code, RennoviaAppState expected)
        {
            var seen = new List<RennoviaAppState>();
            Action<RennoviaAppLifecycleEvent> onEvent = e => seen.Add(e.State);
            Action<string, RennoviaAppState> onState = (p, s) => seen.Add(s);
            RennoviaExternalTexture.StateChanged += onEvent;
            RennoviaExternalTexture.AppStateReceived += onState;
            try
            {
                RennoviaExternalTexture.ForwardStateFromNative("com.example.maps", code, 1, 42);
                RennoviaExternalTexture.ForwardAppStateFromNative("com.example.maps", code);
            }
            finally
            {
                RennoviaExternalTexture.StateChanged -= onEvent;
                RennoviaExternalTexture.AppStateReceived -= onState;
            }
            Assert.Equal(new[] { expected, expected }, seen);
        }

        [Fact]
        public void NullPackageListReachesSubscribersAsEmptyString()
        {
            string received = null;
            Action<bool, string> onList = (third, list) => received = list;
            RennoviaExternalTexture.PackageListReceived += onList;
            try
            {
                // Subscribers get an empty string, not null, when the list passed in is null.
                RennoviaExternalTexture.ForwardPackageListFromNative(true, null);
            }
            finally
            {
                RennoviaExternalTexture.PackageListReceived -= onList;
            }
            Assert.Equal(string.Empty, received);
        }

        [Fact]
        public void RefreshIgnoresNullTarget()
        {
            // The test passes as long as neither call throws with a null target.
            RennoviaExternalTexture.RefreshTexturePtr(null, "com.example.maps");
            RennoviaExternalTexture.RefreshTexturePtrByVd(null, 0);
        }

        [Fact]
        public void DisposeClearsPointer()
        {
            var texture = new RennoviaTexture(new IntPtr(0x1234));
            texture.Dispose();
            // m_Ptr is read directly to confirm that Dispose zeroed it.
            Assert.Equal(IntPtr.Zero, texture.m_Ptr);
        }
    }
}
