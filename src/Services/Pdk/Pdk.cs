/*
 * Passes each call for the VMS address, the operator's token, shutdown or full screen straight on
 * to the IPluginHost given at construction.
 */
using Pelco.Sys.Aeos.Integration.Interface.Sdk.View;

namespace AudioOutputPlugin.Services.Pdk
{
    /// <summary>
    /// The host's services, as the host handed them to the plug-in.
    /// </summary>
    class Pdk : IPdk
    {
        /// <summary>
        /// Set once by the constructor; each method reads it at call time, so every call gets the
        /// host's current value.
        /// </summary>
        private IPluginHost _host;

        public Pdk(IPluginHost host)
        {
            _host = host;
        }

        public string GetBaseUri()
        {
            return _host.BaseUri;
        }

        public string GetAuthToken()
        {
            return _host.AuthToken;
        }

        public void RequestShutdown()
        {
            _host.RequestShutdown();
        }

        public void RequestFullScreen()
        {
            _host.RequestFullScreen();
        }
    }
}
