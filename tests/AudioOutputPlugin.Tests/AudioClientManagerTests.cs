/*
 * Exercises AudioClientManager against two fake cameras on loopback addresses, one that takes
 * audio and one built with takesAudio: false. xUnit creates a new instance for each test, so the
 * constructor starts fresh cameras and Dispose stops them afterwards. Each test first chooses the
 * enabled drivers through TestEnvironment.UseSettings, then either probes cameras for
 * compatibility or connects a camera to an RTSP source and checks that audio flows until
 * DisconnectAll.
 */
using AudioOutputPlugin.Models;
using AudioOutputPlugin.Services.AudioClientManager;
using AudioOutputPlugin.Services.Rtsp.Server;
using AudioOutputPlugin.Services.Settings.Types;
using AudioOutputPlugin.Types;
using Camera;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AudioOutputPlugin.Tests
{
    public class AudioClientManagerTests : IDisposable
    {
        private readonly NetworkCamera _camera = new NetworkCamera("127.0.0.2", 8554, "admin", "secret");
        private readonly NetworkCamera _cameraWithoutAudio = new NetworkCamera("127.0.0.3", 8564, "admin", "secret", takesAudio: false);

        public AudioClientManagerTests()
        {
            _camera.Start();
            _cameraWithoutAudio.Start();
        }

        public void Dispose()
        {
            _camera.Dispose();
            _cameraWithoutAudio.Dispose();
        }

        /// <summary>
        /// A camera as the app view aims at it: port 80 with the camera credentials.
        /// </summary>
        private static ConnectionInfo Target(string ip, string password = "secret")
        {
            return new ConnectionInfo(new IPEndPoint(IPAddress.Parse(ip), 80), new NetworkCredential("admin", password));
        }

        [Fact]
        public async Task DiscoveryTellsWhichCamerasTakeAudio()
        {
            TestEnvironment.UseSettings(new DriverModel(true, Const.PelcoApiName, Const.PelcoApiId), new DriverModel(true, Const.OnvifName, Const.OnvifId));
            var manager = new AudioClientManager();

            Assert.Equal(ConnectResult.Ok, await manager.TestCompatibility(Target("127.0.0.2")));
            Assert.Equal(ConnectResult.Unauthorized, await manager.TestCompatibility(Target("127.0.0.2", "wrong")));
            Assert.Equal(ConnectResult.Unsupported, await manager.TestCompatibility(Target("127.0.0.3")));
            // Nothing answers there: shown as Unknown.
            Assert.Equal(ConnectResult.Failed, await manager.TestCompatibility(Target("127.0.0.5")));
        }

        [Theory]
        [InlineData(Const.PelcoApiId)]
        [InlineData(Const.OnvifId)]
        public async Task TalkSendsTheAudioToTheCameraUntilDisconnected(string driverId)
        {
            // The driver under test is the only enabled one and the other is listed as disabled,
            // so each case proves that driver works alone; with OnvifId, for example, the disabled
            // model gets PelcoApiId.
            TestEnvironment.UseSettings(new DriverModel(false, "off", Const.PelcoApiId == driverId ? Const.OnvifId : Const.PelcoApiId), new DriverModel(true, "on", driverId));
            var server = new RtspServer(new PlayingAudioService { IsPlaying = true });
            await server.Start();
            var manager = new AudioClientManager();

            var source = new ConnectionInfo(new Uri("rtsp://127.0.0.1:554/stream"));
            Assert.Equal(ConnectResult.Ok, await manager.Connect(source, Target("127.0.0.2")));
            // Audio is published again on every poll rather than once, because early chunks can go
            // out before the camera session is up; WaitFor repeats until the camera has counted
            // some bytes.
            TestEnvironment.WaitFor(() =>
            {
                TestEnvironment.PublishAudio(160);
                return _camera.AudioBytes > 0;
            });

            // DisconnectAll must end the session with exactly one teardown sent to the camera.
            await manager.DisconnectAll();
            Assert.Equal(1, _camera.Teardowns);
            // The pause lets audio still in flight arrive before the count is taken, so the check
            // below sees only audio published after the disconnect.
            Thread.Sleep(100);
            var received = _camera.AudioBytes;
            TestEnvironment.PublishAudio(160);
            Thread.Sleep(200);
            // Audio published after the disconnect must not reach the camera at all within 200 ms.
            Assert.Equal(received, _camera.AudioBytes);

            await server.Stop();
        }
    }
}
