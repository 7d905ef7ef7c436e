/*
 * Picks a driver for each camera and keeps the connections it opens, so that DisconnectAll can
 * close them all later. TestCompatibility tries the enabled drivers in settings order and
 * remembers, by endpoint, the first one that answers Ok. Connect uses that driver, or runs the
 * test first. Every camera request goes through Ask, which turns exceptions into a ConnectResult,
 * and through Send, which runs a blocking WebClient call on the thread pool. Started ONVIF clients
 * and Pelco Api targets are kept in two lists, both guarded by one lock on _onvifClients.
 */
using AudioOutputPlugin.Services.Rtsp.Client;
using AudioOutputPlugin.Services.Settings.Types;
using AudioOutputPlugin.Types;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AudioOutputPlugin.Services.AudioClientManager
{
    /// <summary>
    /// Connects cameras through the drivers enabled in the settings, tried in their order:
    /// "Pelco Api" asks the camera over HTTP to pull the source's stream, "Onvif" opens the
    /// camera's ONVIF audio back channel.
    /// </summary>
    class AudioClientManager : IAudioClientManager
    {
        #region Private fields
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private const string AudioOutputPath = "/audio/output";
        private const string DeviceServicePath = "/onvif/device_service";
        private static readonly XNamespace OnvifMedia = "http://www.onvif.org/ver10/media/wsdl";
        private static readonly XNamespace OnvifSchema = "http://www.onvif.org/ver10/schema";

        /// <summary>
        /// The driver that tested Ok for each camera, by the camera's endpoint.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cameraDrivers = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Clients whose back channel is open. They stay open until DisconnectAll stops and
        /// disposes them. The lock on this list also guards _pelcoApiTargets.
        /// </summary>
        private readonly List<IRtspClient> _onvifClients = new List<IRtspClient>();
        /// <summary>
        /// Cameras told by PUT to pull a stream; DisconnectAll sends each of them a DELETE.
        /// </summary>
        private readonly List<ConnectionInfo> _pelcoApiTargets = new List<ConnectionInfo>();
        #endregion

        #region Public functions
        /// <summary>
        /// Ok as soon as one driver supports the camera; otherwise Unauthorized before a failure,
        /// and a failure before Unsupported.
        /// </summary>
        public async Task<ConnectResult> TestCompatibility(ConnectionInfo target)
        {
            // Stays Unsupported when no driver is enabled.
            var result = ConnectResult.Unsupported;

            // ToList copies the enabled drivers before the first await, so a change to the driver
            // list during a test does not break the loop.
            foreach (var driver in Utilities.I.SettingsModel.Drivers.Where(d => d.Enabled).ToList())
            {
                // Only PelcoApiId selects the HTTP test; any other enabled id is tested as ONVIF.
                var driverResult = await Ask(() => driver.Id == Const.PelcoApiId ? TestPelcoApi(target) : TestOnvif(target));

                if (driverResult == ConnectResult.Ok)
                {
                    // The key is the endpoint's string, so Connect finds the entry for any
                    // ConnectionInfo with the same endpoint. A later Ok test overwrites it.
                    _cameraDrivers[target.Endpoint.ToString()] = driver.Id;
                    return driverResult;
                }

                // Unauthorized always wins, and any result replaces the starting Unsupported. For
                // example, Failed, Unauthorized, Unsupported ends at Unauthorized, while
                // Unsupported then Failed ends at Failed.
                if (driverResult == ConnectResult.Unauthorized || result == ConnectResult.Unsupported)
                {
                    result = driverResult;
                }
            }

            return result;
        }

        public async Task<ConnectResult> Connect(ConnectionInfo source, ConnectionInfo target)
        {
            // A camera that tested Ok before skips the test. Entries stay until a later Ok test
            // overwrites them.
            if (!_cameraDrivers.TryGetValue(target.Endpoint.ToString(), out var driverId))
            {
                var tested = await TestCompatibility(target);

                // Unauthorized, Unsupported or Failed from the test is returned unchanged.
                if (tested != ConnectResult.Ok)
                {
                    return tested;
                }

                // Present now, because the Ok test just stored it.
                driverId = _cameraDrivers[target.Endpoint.ToString()];
            }

            // Connect errors also pass through Ask, so they come back as a ConnectResult and not
            // as an exception.
            return await Ask(() => driverId == Const.PelcoApiId ? ConnectPelcoApi(source, target) : ConnectOnvif(target));
        }

        public async Task DisconnectAll()
        {
            List<IRtspClient> clients;
            List<ConnectionInfo> targets;

            // Copies and clears under the lock, then talks to the cameras outside it, so Connect
            // can add new entries meanwhile without waiting on network calls.
            lock (_onvifClients)
            {
                clients = _onvifClients.ToList();
                targets = _pelcoApiTargets.ToList();
                _onvifClients.Clear();
                _pelcoApiTargets.Clear();
            }

            foreach (var client in clients)
            {
                await client.StopOnvifBackChannel();
                client.Dispose();
            }

            foreach (var target in targets)
            {
                // Wrapped in Ask so that a camera which refuses or does not answer does not stop
                // the remaining DELETEs; its result is dropped.
                await Ask(async () =>
                {
                    await Send(target, AudioOutputPath, "DELETE", string.Empty);
                    return ConnectResult.Ok;
                });
            }
        }
        #endregion

        #region Private functions
        /// <summary>
        /// Runs a request to the camera: HTTP 401 gives Unauthorized, another HTTP error
        /// Unsupported, and no answer at all (e.g. a timeout) Failed.
        /// </summary>
        private async Task<ConnectResult> Ask(Func<Task<ConnectResult>> request)
        {
            try
            {
                return await request();
            }
            catch (WebException error) when (error.Response is HttpWebResponse response)
            {
                // Only errors that carry an HTTP response land here: a 401 means the credentials
                // were refused, and any other status means the camera refuses the request.
                return response.StatusCode == HttpStatusCode.Unauthorized ? ConnectResult.Unauthorized : ConnectResult.Unsupported;
            }
            catch (Exception error)
            {
                // Anything else, such as a timeout, a connection error, unreadable XML or a
                // missing element, is logged and reported as Failed.
                Log.Error(error, "Threw while asking a camera");
                return ConnectResult.Failed;
            }
        }

        private async Task<ConnectResult> TestPelcoApi(ConnectionInfo target)
        {
            var answer = await Send(target, AudioOutputPath, null, null);

            // Only an answer that parses as true gives Ok, for example "true" or " True " after
            // trimming. "false", "1" or any other text gives Unsupported.
            return bool.TryParse(answer.Trim(), out var takesAudio) && takesAudio ? ConnectResult.Ok : ConnectResult.Unsupported;
        }

        /// <summary>
        /// The camera pulls the source's stream from the RTSP server.
        /// </summary>
        private async Task<ConnectResult> ConnectPelcoApi(ConnectionInfo source, ConnectionInfo target)
        {
            // The body is the source's RTSP address as text. A status that is not a success
            // throws, and Ask handles it.
            await Send(target, AudioOutputPath, "PUT", source.EndpointUri.ToString());

            // Uses the same lock as the ONVIF list, so DisconnectAll takes and clears both lists
            // in one step.
            lock (_onvifClients)
            {
                _pelcoApiTargets.Add(target);
            }

            return ConnectResult.Ok;
        }

        private async Task<ConnectResult> TestOnvif(ConnectionInfo target)
        {
            var streamUri = await GetOnvifStreamUri(target);

            // The test client is disposed at once; only ConnectOnvif keeps its client.
            using (var client = new RtspClient())
            {
                return await client.IsOnvifBackChannelSupported(new ConnectionInfo(streamUri, target.Credentials)) ? ConnectResult.Ok : ConnectResult.Unsupported;
            }
        }

        private async Task<ConnectResult> ConnectOnvif(ConnectionInfo target)
        {
            var streamUri = await GetOnvifStreamUri(target);
            // Not disposed when the start succeeds: the list holds it until DisconnectAll.
            var client = new RtspClient();

            if (!await client.StartOnvifBackChannel(new ConnectionInfo(streamUri, target.Credentials)))
            {
                client.Dispose();
                return ConnectResult.Unsupported;
            }

            lock (_onvifClients)
            {
                _onvifClients.Add(client);
            }

            return ConnectResult.Ok;
        }

        /// <summary>
        /// The RTSP address of the camera's first media profile, from its ONVIF device service.
        /// </summary>
        private async Task<Uri> GetOnvifStreamUri(ConnectionInfo target)
        {
            var profiles = XDocument.Parse(await SendSoap(target, $"<GetProfiles xmlns=\"{OnvifMedia}\"/>"));
            // Throws when there is no profile or no token attribute, which Ask turns into Failed.
            var token = profiles.Descendants(OnvifMedia + "Profiles").First().Attribute("token").Value;

            // Asks for unicast RTP over RTSP for that profile's token.
            var stream = XDocument.Parse(await SendSoap(target,
                $"<GetStreamUri xmlns=\"{OnvifMedia}\"><StreamSetup><Stream xmlns=\"{OnvifSchema}\">RTP-Unicast</Stream>" +
                $"<Transport xmlns=\"{OnvifSchema}\"><Protocol>RTSP</Protocol></Transport></StreamSetup>" +
                $"<ProfileToken>{token}</ProfileToken></GetStreamUri>"));

            // The first Uri element in the schema namespace is taken as the stream address.
            return new Uri(stream.Descendants(OnvifSchema + "Uri").First().Value);
        }

        private Task<string> SendSoap(ConnectionInfo target, string body)
        {
            // Every SOAP call is a POST to the device service path, with a SOAP 1.2 envelope and
            // its content type.
            return Send(target, DeviceServicePath, "POST",
                $"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>{body}</s:Body></s:Envelope>",
                "application/soap+xml; charset=utf-8");
        }

        /// <summary>
        /// A GET when method is null, else an upload of the body; with the camera's credentials and
        /// the client's timeout, which holds for synchronous requests only.
        /// </summary>
        private Task<string> Send(ConnectionInfo target, string path, string method, string body, string contentType = "text/plain")
        {
            // Task.Run keeps the blocking WebClient call off the caller's thread; its exceptions
            // surface when the task is awaited.
            return Task.Run(() =>
            {
                // A new client for each request, disposed when the request returns.
                using (var client = new Types.WebClient { Credentials = target.Credentials })
                {
                    var uri = new Uri(target.EndpointUri, path);

                    if (method == null)
                    {
                        return client.DownloadString(uri);
                    }

                    // The content type is set only for uploads.
                    client.Headers[HttpRequestHeader.ContentType] = contentType;
                    return client.UploadString(uri, method, body);
                }
            });
        }
        #endregion
    }
}
