/*
 * Declares a disposable RTSP client that checks whether a target connection supports an ONVIF back
 * channel, starts and stops that channel asynchronously, and reports whether it is running.
 */
using AudioOutputPlugin.Types;
using System;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.Rtsp.Client
{
    internal interface IRtspClient : IDisposable
    {
        bool OnvifBackChannelStarted { get; }

        Task<bool> IsOnvifBackChannelSupported(ConnectionInfo target);

        /// <summary>
        /// The returned bool reports whether the back channel was started for the target.
        /// </summary>
        Task<bool> StartOnvifBackChannel(ConnectionInfo target);

        Task StopOnvifBackChannel();
    }
}
