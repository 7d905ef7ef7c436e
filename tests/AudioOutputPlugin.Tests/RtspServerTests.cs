/*
 * Drives RtspServer end to end with the Pelco RTSP client through DESCRIBE, SETUP, PLAY and
 * TEARDOWN. SETUP is refused with NotFound until PlayingAudioService reports playing. Audio
 * published through TestEnvironment.PublishAudio must then arrive as RTP at a local UDP socket,
 * and must stop arriving after TEARDOWN.
 */
using AudioOutputPlugin.Services.Rtsp.Server;
using Pelco.Media.RTSP;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Pelco.Media.RTSP.RtspRequest.RtspMethod;
using static Pelco.Media.RTSP.RtspResponse.Status;

namespace AudioOutputPlugin.Tests
{
    public class RtspServerTests
    {
        /// <summary>
        /// Each request carries exactly one header, by default Accept: application/sdp for
        /// DESCRIBE; SETUP and PLAY put Transport or Session in its place.
        /// </summary>
        private static RtspRequest Request(Uri uri, RtspRequest.RtspMethod method, string header = RtspHeaders.Names.ACCEPT, string value = "application/sdp")
        {
            return new RtspRequest.Builder().Uri(uri).Method(method).AddHeader(header, value).Build();
        }

        [Fact]
        public async Task ServesThePlayingAudioAsPcmuUntilTeardown()
        {
            TestEnvironment.UseSettings();
            var audio = new PlayingAudioService();
            var server = new RtspServer(audio);
            await server.Start();

            var uri = new Uri("rtsp://127.0.0.1:554/stream");
            using (var client = new Pelco.Media.RTSP.Client.RtspClient(uri, null))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var describe = client.Send(Request(uri, DESCRIBE));
                var media = describe.GetBodyAsSdp().MediaDescriptions.Single();
                Assert.Equal(Ok, describe.ResponseStatus);
                // Only payload format 0 is offered, and rtpmap ties it to PCMU at 8000 Hz.
                Assert.Equal(new[] { 0 }, media.Formats);
                Assert.Contains(media.Attributes, a => a.Name == "rtpmap" && a.Value == "0 PCMU/8000");

                // The SETUP target is the Content-Base header joined to the media's control
                // attribute by plain string concatenation.
                var control = new Uri(describe.Headers[RtspHeaders.Names.CONTENT_BASE] + media.Attributes.Single(a => a.Name == "control").Value);
                // Binding to port 0 lets the OS pick a free port; the transport offers it for RTP
                // and the next one for RTCP.
                var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                var transport = $"RTP/AVP;unicast;client_port={port}-{port + 1}";
                Assert.Equal(NotFound, client.Send(Request(control, SETUP, RtspHeaders.Names.TRANSPORT, transport)).ResponseStatus);

                audio.IsPlaying = true;
                // Only UDP unicast is accepted: interleaved TCP gets UnsupportedTransport, and a
                // UDP transport without client_port gets BadRequest.
                Assert.Equal(UnsupportedTransport, client.Send(Request(control, SETUP, RtspHeaders.Names.TRANSPORT, "RTP/AVP/TCP;unicast;interleaved=0-1")).ResponseStatus);
                Assert.Equal(BadRequest, client.Send(Request(control, SETUP, RtspHeaders.Names.TRANSPORT, "RTP/AVP;unicast")).ResponseStatus);
                var session = client.Send(Request(control, SETUP, RtspHeaders.Names.TRANSPORT, transport)).Session.ID;
                Assert.Equal(Ok, client.Send(Request(uri, PLAY, RtspHeaders.Names.SESSION, session)).ResponseStatus);

                udp.Client.ReceiveTimeout = 5000;
                TestEnvironment.PublishAudio(160);
                IPEndPoint from = null;
                var packet = udp.Receive(ref from);
                // A 12-byte RTP header plus 160 payload bytes; 160 PCMU samples at 8000 Hz make 20
                // ms of audio.
                Assert.Equal(12 + 160, packet.Length);
                // The low seven bits of the second RTP byte hold the payload type, 0 for PCMU.
                Assert.Equal(0, packet[1] & 0x7F);

                Assert.Equal(Ok, client.Send(Request(uri, TEARDOWN, RtspHeaders.Names.SESSION, session)).ResponseStatus);
                TestEnvironment.PublishAudio(160);
                Thread.Sleep(200);
                // The 200 ms pause gives any late packet time to land, and none may have arrived
                // after TEARDOWN.
                Assert.Equal(0, udp.Available);
            }

            await server.Stop();
        }
    }
}
