using AudioOutputPlugin.Services.Settings;
using System;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.Loaded
{
    /// <summary>
    /// Raises Initialized once, as soon as the settings are loaded.
    /// </summary>
    class Loaded : ILoaded
    {
        private ISettings _settings;

        public event EventHandler Initialized;

        public Loaded(ISettings settings)
        {
            _settings = settings;

            // Runs in the background, like the settings' own load, which it waits for.
            Task.Run(Init);
        }

        private async Task Init()
        {
            while (!_settings.Initialized)
            {
                await Task.Delay(20);
            }

            Initialized?.Invoke(this, EventArgs.Empty);
        }
    }
}
