using AudioOutputPlugin.Services.AudioClientManager;
using AudioOutputPlugin.Services.AudioService;
using AudioOutputPlugin.Services.Compressor;
using AudioOutputPlugin.Services.Loaded;
using AudioOutputPlugin.Services.Pdk;
using AudioOutputPlugin.Services.Rtsp.Server;
using AudioOutputPlugin.Services.Serenity;
using AudioOutputPlugin.Services.Settings;
using AudioOutputPlugin.Services.VxSystemProvider;
using AudioOutputPlugin.Types;
using AudioOutputPlugin.ViewModels;
using AudioOutputPlugin.Views;
using Pelco.Sys.Aeos.Integration.Interface.Sdk.View;
using Prism.Events;
using Prism.Regions;
using System.Windows;
using Unity;

namespace AudioOutputPlugin
{
    /// <summary>
    /// The class the host creates: it wires the services, each one shared instance, and returns
    /// the main view with AppView in its "AppView" region.
    /// </summary>
    public class Plugin : IPluginView
    {
        private IUnityContainer _container;

        public FrameworkElement CreateView(IPluginHost host)
        {
            _container = new UnityContainer();
            // Services reach each other through Utilities.I, so it comes first.
            new Utilities(_container);

            _container.RegisterInstance(host);
            _container.RegisterInstance<IEventAggregator>(new EventAggregator());
            _container.RegisterInstance<IRegionManager>(new RegionManager(name => _container.Resolve<object>(name)));
            _container.RegisterSingleton<IPdk, Pdk>();
            _container.RegisterSingleton<IVxSystemProvider, VxSystemProvider>();
            _container.RegisterSingleton<ISerenity, Serenity>();
            _container.RegisterSingleton<ISettings, Settings>();
            _container.RegisterSingleton<ILoaded, Loaded>();
            _container.RegisterSingleton<ICompressor, Compressor>();
            _container.RegisterSingleton<IAudioService, AudioService>();
            _container.RegisterSingleton<IRtspServer, RtspServer>();
            _container.RegisterSingleton<IAudioClientManager, AudioClientManager>();

            // AppViewModel keeps the cameras and the playing audio across visits to the settings.
            _container.RegisterSingleton<AppViewModel>();
            _container.RegisterSingleton<object, AppView>(nameof(AppView));
            _container.RegisterType<object, SettingsView>(nameof(SettingsView));

            var mainView = _container.Resolve<MainView>();
            _container.Resolve<IRegionManager>().RequestNavigate("AppView", nameof(AppView));

            return mainView;
        }
    }
}
