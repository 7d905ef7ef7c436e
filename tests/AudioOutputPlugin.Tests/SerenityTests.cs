/*
 * Checks Serenity's login, camera list, situation events and monitor display over a fresh copy of
 * the vms.json content, reached through TestHost. The login test expects the host's token to be
 * required: with an empty token VxSystemProvider throws UnauthorizedAccessException, and a
 * Serenity built on it stays uninitialized with no cameras. KeepingProvider wraps the real
 * provider, so the second test can raise events on, and read monitors from, the same VXSystem that
 * Serenity uses.
 */
using AudioOutputPlugin.Services.Pdk;
using AudioOutputPlugin.Services.Serenity;
using AudioOutputPlugin.Services.VxSystemProvider;
using System;
using System.Linq;
using System.Threading.Tasks;
using VxSdkNet;
using Xunit;

namespace AudioOutputPlugin.Tests
{
    public class SerenityTests
    {
        /// <summary>
        /// The real provider, keeping the system it logged in to for the test to look at.
        /// </summary>
        class KeepingProvider : IVxSystemProvider
        {
            private readonly VxSystemProvider _provider;

            public KeepingProvider(string vms)
            {
                _provider = new VxSystemProvider(new Pdk(new TestHost(vms, "token")));
            }

            public VXSystem System { get; private set; }

            /// <summary>
            /// Each call asks the real provider and stores the result, so System holds the system
            /// handed out last.
            /// </summary>
            public async Task<VXSystem> GetSystem() => System = await _provider.GetSystem();
        }

        [Fact]
        public async Task LoginWithTheHostsAddressAndTokenReachesTheCameras()
        {
            TestEnvironment.UseSettings();
            var vms = TestEnvironment.CopyOfVms();
            var serenity = TestEnvironment.Serenity(vms);
            TestEnvironment.WaitFor(() => serenity.Initialized);
            Assert.Equal(new[] { "cam1", "cam2" }, (await serenity.GetCameras()).Select(c => c.CameraDevice.Id));

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new VxSystemProvider(new Pdk(new TestHost(vms, ""))).GetSystem());
            var refused = TestEnvironment.Serenity(vms, "");
            // A failed login gives no condition to wait for, so a fixed 200 ms pause comes before
            // the check.
            await Task.Delay(200);
            Assert.False(refused.Initialized);
            Assert.Empty(await refused.GetCameras());
        }

        [Fact]
        public async Task SituationEventsReachTheCallbackAndTheCameraGoesOnTheMonitor()
        {
            TestEnvironment.UseSettings();
            var provider = new KeepingProvider(TestEnvironment.CopyOfVms());
            var serenity = new Serenity(provider);
            TestEnvironment.WaitFor(() => serenity.Initialized);

            Event received = null;
            // The callback keeps the last event it got; the null-conditional in the assert turns a
            // missed event into a failed comparison instead of an exception.
            await serenity.SubscribeSituationsAsync(await serenity.GetSituations(), e => received = e);
            provider.System.RaiseEvent(new Event { SituationType = "system/motion", SourceDeviceId = "cam2" });
            Assert.Equal("cam2", received?.SourceDeviceId);

            await serenity.GetCameras();
            serenity.DisplayCameraOnMonitor("cam2", 1);
            // The only monitor is read with a null argument, and its first cell must show cam2's
            // video data source.
            Assert.Equal("cam2-video", provider.System.GetMonitors(null).Single().MonitorCells[0].DataSourceId);
        }
    }
}
