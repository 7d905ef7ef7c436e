// Example host: stands in for the real host program (not rebuilt); it shows the plug-in's view in
// a window and answers the plug-in's requests.
using System;
using System.IO;
using System.Windows;
using Pelco.Sys.Aeos.Integration.Interface.Sdk.View;

namespace ExampleHost
{
    internal class Program : IPluginHost
    {
        private Window _window;

        // The VMS stand-in's address on this machine: the file it reads its content from.
        public string BaseUri => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vms.json");

        public string AuthToken => "example-token";

        public void RequestShutdown()
        {
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        public void RequestFullScreen()
        {
            _window.Dispatcher.Invoke(() =>
            {
                bool full = _window.WindowStyle == WindowStyle.None;
                _window.WindowState = WindowState.Normal;
                _window.WindowStyle = full ? WindowStyle.SingleBorderWindow : WindowStyle.None;
                _window.WindowState = full ? WindowState.Normal : WindowState.Maximized;
            });
        }

        [STAThread]
        private static void Main()
        {
            var app = new Application();
            var host = new Program();
            host._window = new Window { Title = "Audio Output (example host)", Width = 900, Height = 600 };
            host._window.Content = new AudioOutputPlugin.Plugin().CreateView(host);
            app.Run(host._window);
        }
    }
}
