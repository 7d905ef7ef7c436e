/*
 * Checks the first load, save and reload of the Settings service against a fresh copy of the
 * vms.json content, and when Loaded raises Initialized. A first load yields the defaults: the
 * Pelco API and ONVIF drivers, the compressor off with a threshold of 0.125, and both cameras
 * available. Saving a blacklist stores the model as a data object keyed by the plug-in id and
 * drops that camera from Serenity's camera list. A second Settings over the same file must then
 * read the blacklist back.
 */
using AudioOutputPlugin.Models;
using AudioOutputPlugin.Services.Loaded;
using AudioOutputPlugin.Services.Settings;
using AudioOutputPlugin.Services.Settings.Types;
using AudioOutputPlugin.Types;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VxSdkNet;
using Xunit;

namespace AudioOutputPlugin.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task FirstLoadStoresDefaultsAndTheBlacklistLeavesDiscovery()
        {
            var vms = TestEnvironment.CopyOfVms();
            var serenity = TestEnvironment.Serenity(vms);
            // Settings shares this Serenity, whose camera list is checked again after the save.
            var settings = new Settings(serenity);
            TestEnvironment.WaitFor(() => settings.Initialized);

            var model = await settings.GetSettings();
            Assert.Equal(new[] { Const.PelcoApiId, Const.OnvifId }, model.Drivers.Select(d => d.Id));
            Assert.False(model.CompressorEnabled);
            Assert.Equal(0.125, model.CompressorThreshold);
            Assert.Equal(new[] { "cam1", "cam2" }, model.GetAvailableCameras().Select(c => c.Id));

            model.BlacklistCameras.Add(new BlacklistCameraModel(model.GetAvailableCameras()[0]));
            await settings.SaveSettings(model);

            // A new VXSystem reads the file again, so the check sees what was written rather than
            // the in-memory model.
            var stored = new VXSystem(vms).DataObjects.Single(o => o.ClientType == Utilities.I.GetUniquePluginId());
            Assert.Equal("cam1", Utilities.I.Deserialize<SettingsModel>(stored.Data).BlacklistCameras.Single().Id);
            Assert.Equal(new[] { "cam2" }, (await serenity.GetCameras()).Select(c => c.CameraDevice.Id));

            // A later start reads the stored settings back instead of the defaults.
            var reloaded = new Settings(TestEnvironment.Serenity(vms));
            TestEnvironment.WaitFor(() => reloaded.Initialized);
            model = await reloaded.GetSettings();
            Assert.Equal("cam1", model.BlacklistCameras.Single().Id);
            // Both default drivers survive the round trip next to the blacklist.
            Assert.Equal(2, model.Drivers.Count);
        }

        [Fact]
        public void LoadedRaisesInitializedOnceTheSettingsAreIn()
        {
            var settings = new Settings(TestEnvironment.Serenity(TestEnvironment.CopyOfVms()));
            var loaded = new Loaded(settings);
            var raised = 0;
            var settingsIn = false;
            loaded.Initialized += (sender, e) =>
            {
                // Read inside the handler, so it shows the settings were already initialized when
                // Loaded raised the event.
                settingsIn = settings.Initialized;
                raised++;
            };

            TestEnvironment.WaitFor(() => raised > 0);
            // The pause leaves time for a second raise, which the count of one then rules out.
            Thread.Sleep(200);
            Assert.Equal(1, raised);
            Assert.True(settingsIn);
        }
    }
}
