/*
 * Declares an RTSP server with asynchronous start and stop that exposes its endpoint as a URI.
 */
using System;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.Rtsp.Server
{
    internal interface IRtspServer
    {
        Uri EndPoint { get; }

        Task Start();

        Task Stop();
    }
}
