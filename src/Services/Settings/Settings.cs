/*
 * Keeps one in-memory SettingsModel. Init waits for Serenity, then loads settings and saves them
 * back to both the system store and Utilities.I.SettingsModel. The first GetSettings load takes
 * the stored JSON or falls back to local app settings, adds default drivers when none exist, and
 * replaces the available cameras. Later calls return the cached model. Every call refreshes the
 * situation lists.
 */
using AudioOutputPlugin.Extensions;
using AudioOutputPlugin.Models;
using AudioOutputPlugin.Services.Serenity;
using AudioOutputPlugin.Services.Serenity.Models;
using AudioOutputPlugin.Services.Settings.Types;
using AudioOutputPlugin.Types;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VxSdkNet;

namespace AudioOutputPlugin.Services.Settings
{
    class Settings : ISettings
    {
        public bool Initialized { get; private set; }

        private ISerenity _serenity;
        /// <summary>
        /// Rebuilt by each UpdateSituations; GetSubscriptionSituations hands out this same list
        /// instance.
        /// </summary>
        private List<Situation> _subscribeSituations = new List<Situation>();
        /// <summary>
        /// Null until the first GetSettings finishes. GetCameraSituations and SetSelectOnSituation
        /// dereference it without a check.
        /// </summary>
        private SettingsModel _settingsModel;

        public Settings(ISerenity serenity) {
            _serenity = serenity;

            // Fire-and-forget; Initialized becomes true only when the load and save both succeed.
            Task.Run(Init);
        }

        private async Task Init() {
            try {
                // Polls every 20 ms with no timeout.
                while (!_serenity.Initialized) {
                    await Task.Delay(20);
                }

                SettingsModel m = await GetSettings();
                
                // Writing the loaded model back also creates the stored object on first run. It
                // sets Utilities.I.SettingsModel, which the RTSP address lookup and the camera
                // blacklist read.
                await SaveSettings(m);

                Initialized = true;
            }
            catch (Exception e) {
                Log.Error(e.Message);
            }
        }

        public async Task<SettingsModel> GetSettings() {
            //*********************************************
            // Get From Memory 
            //*********************************************
            if (_settingsModel != null) {
                // The cached path refreshes situations but not the camera list.
                await UpdateSituations();

                return _settingsModel;
            }

            //*********************************************
            // Get From Serenity & Local 
            //*********************************************
            SettingsModel m = await GetSerenitySettings();

            // Falls back when nothing is stored or the stored text is not valid.
            if (m == null) {
                m = await GetLocalSettings();
            }

            //*********************************************
            // Drivers 
            //*********************************************
            if (m.Drivers.Count == 0) {
                m.Drivers.Add(new DriverModel(true, Const.PelcoApiName, Const.PelcoApiId));
                m.Drivers.Add(new DriverModel(true, Const.OnvifName, Const.OnvifId));
            }

            //*********************************************
            // Cameras 
            //*********************************************
            //  Get Serenity System Cameras
            List<SerCamera> serCameras = await _serenity.GetAllCameras();
            List<CameraModel> camerasList = new List<CameraModel>();

            //  Copy To Internal Model
            foreach (SerCamera serCamera in serCameras) {
                camerasList.Add(new CameraModel(serCamera));
            }

            //  Overwrite All Available Cameras
            m.SetAvailableCameras(camerasList);

            //*********************************************
            // Return Settings In Memeory 
            //*********************************************
            _settingsModel = m;

            await UpdateSituations();

            return m;
        }

        /// <summary>
        /// For situations A, A, B where a camera list holds A, the available list is A, A, B and
        /// only the first A is subscribed.
        /// </summary>
        public async Task UpdateSituations() {
            List<Situation> serSituations = await _serenity.GetSituations();
            List<String> situations = new List<string>();

            _subscribeSituations.Clear();
            foreach (Situation situation in serSituations) {
                //  For Selection List
                situations.Add(situation.Type);

                if (_subscribeSituations.Exists(x => x.Type == situation.Type)) {
                    continue;
                }

                if (_settingsModel.CameraSituationList.Exists(x => x.Situations.Contains(situation.Type))) {
                    _subscribeSituations.Add(situation);
                }
            }

            _settingsModel.SetAvailableSituations(situations);
        }

        public List<Situation> GetSubscriptionSituations() {
            return _subscribeSituations;
        }

        public List<CameraSituationModel> GetCameraSituations() {
            return _settingsModel.CameraSituationList;
        }

        public bool GetSelectOnSituation() {
            // Returns false before any model is loaded.
            return _settingsModel?.SelectCameraOnSituation ?? false;
        }

        public void SetSelectOnSituation(bool onOff) {
            _settingsModel.SelectCameraOnSituation = onOff;
        }

        /// <summary>
        /// Writes to the system store first, then shares the same model instance through
        /// Utilities.I.
        /// </summary>
        public async Task SaveSettings(SettingsModel model) {
            await SetSerenitySettings(model);
            await SetLocalSettings(model);
        }

        private async Task<SettingsModel> GetSerenitySettings() {
            SettingsModel m = null;

            string dataObject = await _serenity.GetSettings();

            if (dataObject.IsValid()) {
                m = Utilities.I.Deserialize<SettingsModel>(dataObject);
            }
            
            return m;
        }
        private Task<SettingsModel> GetLocalSettings() {
            return Task.FromResult(new SettingsModel {
                CompressorEnabled = Properties.Settings.Default.CompressorEnabled,
                CompressorThreshold = Properties.Settings.Default.CompressorThreshold,
                CompressorRatio = Properties.Settings.Default.CompressorRatio,
                ManualNetworkEnabled = Properties.Settings.Default.ManualNetworkEnabled,
                ManualNetwork = String.Empty
            });
        }

        private async Task SetSerenitySettings(SettingsModel model) {
            // A null model is not written to the system store.
            if (model == null) {
                return;
            }

            string jsonData = Utilities.I.Serialize(model);

            await _serenity.SetSettings(jsonData);
        }
        private Task SetLocalSettings(SettingsModel model) {
            Utilities.I.SettingsModel = model;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns an empty string before any model is loaded; the setter silently does nothing in
        /// that case.
        /// </summary>
        public String GetSelectedAudioSourceName() {
            String name = String.Empty;

            if (_settingsModel != null) {
                name = _settingsModel.SelectedAudioSourceName;
            }

            return name;
        }
        public void SetSelectedAudioSourceName(String name) {
            if (_settingsModel != null) {
                _settingsModel.SelectedAudioSourceName = name;
            }
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }
}
