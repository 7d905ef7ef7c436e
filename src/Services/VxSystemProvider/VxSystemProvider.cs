using AudioOutputPlugin.Services.Pdk;
using System;
using System.Threading.Tasks;
using VxSdkNet;

namespace AudioOutputPlugin.Services.VxSystemProvider
{
    /// <summary>
    /// Logs in to the VMS at the host's address with the host's token.
    /// </summary>
    class VxSystemProvider : IVxSystemProvider
    {
        private IPdk _pdk;

        public VxSystemProvider(IPdk pdk)
        {
            _pdk = pdk;
        }

        /// <summary>
        /// Throws when the VMS refuses the login.
        /// </summary>
        public Task<VXSystem> GetSystem()
        {
            return Task.Run(() =>
            {
                var system = new VXSystem(_pdk.GetBaseUri());
                var result = system.Login(_pdk.GetAuthToken());

                if (result != Results.Value.OK)
                {
                    throw new UnauthorizedAccessException($"The VMS refused the login: {result}");
                }

                return system;
            });
        }
    }
}
