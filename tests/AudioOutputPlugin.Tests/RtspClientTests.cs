/*
 * Checks the ONVIF back channel of RtspClient against a NetworkCamera on a loopback address, and
 * checks that KeepAliveTimer keeps ticking when its callback fails. The first test must run in
 * order: a wrong password fails, the right one starts the channel, published audio reaches the
 * camera, a keep-alive arrives, and stopping sends one teardown.
 */
using AudioOutputPlugin.Services.Rtsp.Client;
using AudioOutputPlugin.Types;
using Camera;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AudioOutputPlugin.Tests
{
    public class RtspClientTests
    {
        [Fact]
        public async Task BackChannelStartsKeepsAliveAndStops()
        {
            TestEnvironment.UseSettings();
            var uri = new Uri("rtsp://127.0.0.2:8554/onvif");

            using (var camera = new NetworkCamera("127.0.0.2", 8554, "admin", "secret"))
            using (var client = new RtspClient())
            {
                camera.Start();
                // The failed start comes first on the same client, so the success that follows
                // shows a refused login leaves the client able to try again.
                Assert.False(await client.StartOnvifBackChannel(new ConnectionInfo(uri, new NetworkCredential("admin", "wrong"))));
                Assert.True(await client.StartOnvifBackChannel(new ConnectionInfo(uri, new NetworkCredential("admin", "secret"))));
                Assert.True(client.OnvifBackChannelStarted);

                // Audio is published on every 20 ms poll rather than once, so the check does not
                // hinge on when the channel begins forwarding.
                TestEnvironment.WaitFor(() =>
                {
                    TestEnvironment.PublishAudio(160);
                    return camera.AudioBytes > 0;
                });
                // The keep-alive goes 10 s before the 60 s session timeout runs out.
                TestEnvironment.WaitFor(() => camera.KeepAlives > 0, 55000);

                await client.StopOnvifBackChannel();
                Assert.False(client.OnvifBackChannelStarted);
                Assert.Equal(1, camera.Teardowns);
            }
        }

        [Fact]
        public void KeepAliveGoesOnWhenATickFails()
        {
            var ticks = 0;
            // A timeout of 11 s gives a tick every second.
            using (var timer = new KeepAliveTimer(() =>
            {
                Interlocked.Increment(ref ticks);
                // Every tick returns a faulted task; reaching two ticks shows the first failure
                // did not stop the timer.
                return Task.FromException(new IOException("unreachable"));
            }, 11))
            {
                timer.Enable();
                // At one tick a second, 5 s leaves room for two.
                TestEnvironment.WaitFor(() => ticks >= 2, 5000);
            }
        }
    }
}
