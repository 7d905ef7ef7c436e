namespace AudioOutputPlugin.Services.Rtsp.Client.Types
{
    /// <summary>
    /// Rtsp client connection constants
    /// </summary>
    internal static class Const
    {
        /// <summary>
        /// RTSP header require header
        /// </summary>
        public const string Require = "Require";

        /// <summary>
        /// Onvif back channel option
        /// </summary>
        public const string OnvifBackchannel = "www.onvif.org/ver20/backchannel";

        /// <summary>
        /// Media type of sdp body
        /// </summary>
        public const string Sdp = "application/sdp";

        /// <summary>
        /// Indicates that back channel attribute has one direction only
        /// </summary>
        public const string SendOnly = "sendonly";

        /// <summary>
        /// Indicates that RTP should be used, connection unicast
        /// </summary>
        public const string RtpUnicast = "RTP/AVP;unicast;";

        /// <summary>
        /// RTSP protocol
        /// </summary>
        public const string Rtsp = "rtsp";

        /// <summary>
        /// Control header content-base string
        /// </summary>
        public const string Control = "control";
    }
}
