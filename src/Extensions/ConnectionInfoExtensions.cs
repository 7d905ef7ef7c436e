using AudioOutputPlugin.Types;
using Pelco.Media.Common;

namespace AudioOutputPlugin.Extensions
{
    internal static class ConnectionInfoExtensions
    {
        /// <summary>
        /// The connection's user name and password in the form the RTSP client takes.
        /// </summary>
        public static Credentials ToPelcoMediaCredentials(this ConnectionInfo me)
        {
            return new Credentials(me.Credentials?.UserName, me.Credentials?.Password);
        }
    }
}
