/*
 * Declares host calls for a base URI, an auth token, and shutdown and full-screen requests.
 */
namespace AudioOutputPlugin.Services.Pdk
{
    internal interface IPdk
    {
        string GetBaseUri();        

        string GetAuthToken();

        void RequestShutdown();

        void RequestFullScreen();
    }
}
