// Stand-in for the Pelco.Media library: common media types and credentials.
namespace Pelco.Media.Common
{
    public class MimeType
    {
        public static readonly MimeType PCMU_AUDIO = new MimeType("audio", "PCMU");

        private MimeType(string type, string subtype)
        {
            Type = type;
            Subtype = subtype;
        }

        public string Type { get; }
        public string Subtype { get; }
    }

    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }
    }
}
