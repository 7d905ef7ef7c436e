// Stand-in for the host program's plug-in contract: what the host hands a plug-in, and what a
// plug-in offers the host. The host program itself is not rebuilt (see examples/Host).
using System.Windows;

namespace Pelco.Sys.Aeos.Integration.Interface.Sdk.View
{
    /// <summary>
    /// The host's side: the address of the VMS, the operator's token, and the requests a plug-in
    /// may make of the host's window.
    /// </summary>
    public interface IPluginHost
    {
        string BaseUri { get; }

        string AuthToken { get; }

        void RequestShutdown();

        void RequestFullScreen();
    }

    /// <summary>
    /// The plug-in's side: the host creates the plug-in class and shows the view it returns.
    /// </summary>
    public interface IPluginView
    {
        FrameworkElement CreateView(IPluginHost host);
    }
}
