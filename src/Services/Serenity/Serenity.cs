/*
 * Wraps the VXSystem obtained from the provider. The constructor starts Init in the background, so
 * callers must check Initialized. Camera queries ask for all online cameras. GetCameras drops
 * blacklisted ones and caches the device list that DisplayCameraOnMonitor searches, so displaying
 * does nothing until GetCameras has run. Settings are kept as JSON in a private DataObject whose
 * client type is the plugin's unique id. Blocking SDK calls are wrapped in Task.Run.
 */
using AudioOutputPlugin.Extensions;
using AudioOutputPlugin.Models;
using AudioOutputPlugin.Services.Serenity.Models;
using AudioOutputPlugin.Services.VxSystemProvider;
using AudioOutputPlugin.Types;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using VxSdkNet;

namespace AudioOutputPlugin.Services.Serenity
{
    class Serenity : ISerenity
    {
        private VXSystem _system;
        private IVxSystemProvider _provider;
        /// <summary>
        /// Replaced on every GetCameras call; it holds only non-blacklisted online cameras.
        /// </summary>
        private List<Device> _cameraDevices;

        /// <summary>
        /// Set only after the provider returns a system and never reset.
        /// </summary>
        public bool Initialized { get; private set; }

        public Serenity(IVxSystemProvider provider)
        {
            _provider = provider;

            // Fire-and-forget, so the constructor returns before _system exists.
            Task.Run(Init);
        }

        private async Task Init() {
            try {
                _system = await _provider.GetSystem();

                Initialized = true;
            }
            catch(Exception e) {
                // On failure Initialized stays false, and the camera queries keep returning empty
                // lists.
                Log.Error(e.Message);
            }
        }

        // **************************************************
        // Get All Cameras
        // **************************************************
        public async Task<List<SerCamera>> GetCameras() {
            List<SerCamera> cameras = new List<SerCamera>();

            if (!Initialized) {
                return cameras;
            }

            Dictionary<Filters.Value, string> filters = new Dictionary<Filters.Value, string> {
                { Filters.Value.ReturnAll, "true" },
                { Filters.Value.DeviceType, "camera" },
                { Filters.Value.Status, "online" }
            };

            // The ?? turns a null from a missing system or from GetDevices into an empty list.
            List<Device> deviceList = await Task.Run(() => {
                return _system?.GetDevices(filters);
            }) ?? new List<Device>();

            // The query is lazy. It reads the blacklist from Utilities.I.SettingsModel each time
            // it is enumerated, excluding devices whose Id equals any blacklisted Id.
            var devices = deviceList.Where(d => {
                return !Utilities.I.SettingsModel.BlacklistCameras.Any(blCamera => {
                    return d.Id == blCamera .Id;
                });
            });


            foreach (Device d in devices) {
                cameras.Add(new SerCamera(d));
            }

            // Caches the filtered devices for DisplayCameraOnMonitor.
            _cameraDevices = devices.ToList();

            return cameras;
        }
        /// <summary>
        /// Same query as GetCameras but without the blacklist and without touching the cache, so
        /// Settings can list every camera.
        /// </summary>
        public async Task<List<SerCamera>> GetAllCameras() {
            List<SerCamera> cameras = new List<SerCamera>();

            if (!Initialized) {
                return cameras;
            }

            Dictionary<Filters.Value, string> filters = new Dictionary<Filters.Value, string> {
                { Filters.Value.ReturnAll, "true" },
                { Filters.Value.DeviceType, "camera" },
                { Filters.Value.Status, "online" }
            };

            List<Device> deviceList = await Task.Run(() => {
                return _system?.GetDevices(filters);
            }) ?? new List<Device>();


            foreach (Device d in deviceList) {
                cameras.Add(new SerCamera(d));
            }


            return cameras;
        }

        // **************************************************
        // Get Situations
        // **************************************************
        public async Task<List<Situation>> GetSituations() {
            // Yields null when the system has not been obtained.
            return await Task.Run(() => {
                return _system?.Situations;
            });
        }

        // **************************************************
        // Settings
        // **************************************************
        private async Task<DataObject> GetDataObject(string clientType) {
            List<DataObject> dataObjects = await Task.Run(() => {
                return _system.DataObjects;
            }) ?? new List<DataObject>();

            return dataObjects.FirstOrDefault(obj => obj.ClientType == clientType);
        }
        public async Task<string> GetSettings() {
            DataObject dObj = await GetDataObject(Utilities.I.GetUniquePluginId());

            // Returns an empty string when there is no stored object or no data.
            return dObj?.Data ?? String.Empty;
        }

        public async Task SetSettings(string settings) {
            if (!settings.IsValid()) {
                return;
            }

            DataObject dObj = await GetDataObject(Utilities.I.GetUniquePluginId());

            // An existing object is updated through its Data property; otherwise a new private
            // object is added under the plugin id.
            if (dObj != null) {
                dObj.Data = settings;
            }
            else {
                NewDataObject newDataObject = new NewDataObject {
                    ClientType = Utilities.I.GetUniquePluginId(),
                    IsPrivate = true,
                    Data = settings
                };

                await Task.Run(() => {
                    return _system.AddDataObject(newDataObject);
                });
            }
        }

        // **************************************************
        // Subscribe Situations
        // **************************************************
        public async Task SubscribeSituationsAsync(List<Situation> situations, VXSystem.EventDelegate eventCallBack) {
            try {
                // With a null or empty list no subscription call is made.
                if (situations != null && situations.Count > 0) {
                    Results.Value value = await Task.Run(() => {
                        return _system.SubscribeToEventsByType(eventCallBack, situations);
                    });

                    // Success is judged by the result's name containing OK, ignoring case.
                    // Failures and exceptions are only logged, never thrown.
                    if (!value.ToString().ToUpper().Contains("OK")) {
                        Log.Error($"Unable to subscribe to situations");
                    }
                }
            }
            catch (Exception e) {
                Log.Error($"Exception attempting to subscribe to situations: {e.Message}");
            }
        }

        // **************************************************
        // Actions
        // **************************************************
        public void DisplayCameraOnMonitor(string cameraId, int monitorNumber, int cellNumber = 0) {
            Trace.WriteLine($" Display Camera {cameraId} on Monitor {monitorNumber} in cell {cellNumber + 1}");

            if (_system != null && _cameraDevices != null && _cameraDevices.Count > 0) {
                // Matching works by substring both ways, so a cameraId of "abc:1" matches a device
                // Id "abc". The first match in cache order wins.
                Device c = _cameraDevices?.FirstOrDefault(x => cameraId.Contains(x.Id) || x.Id.Contains(cameraId));

                if (c == null) {
                    return;
                }

                DataSource d = c.DataSources.FirstOrDefault(x => x.Type == DataSource.Types.RealTimeVideo);
                // Monitors are filtered by DeviceId equal to the monitor number as text, and the
                // first result is used.
                Dictionary<Filters.Value, string> filters = new Dictionary<Filters.Value, string> {
                    { Filters.Value.DeviceId, monitorNumber.ToString() }
                };
                List<Monitor> monitors = _system.GetMonitors(filters);

                if (d != null && monitors != null && monitors.Count > 0) {
                    Monitor m = monitors?.First();

                    // Checking the count guards the cell index: with 4 cells, cellNumber 4 is
                    // rejected.
                    if (m != null && m.MonitorCells.Count > cellNumber) {
                        MonitorCell cell = m.MonitorCells[cellNumber];

                        // When the cell already shows this source, it is sent back to live video
                        // instead of being reassigned.
                        if (cell.DataSourceId != d.Id) {
                            cell.DataSourceId = d.Id;
                        }
                        else {
                            cell.GoToLive();
                        }
                    }
                    else {
                        Trace.WriteLine("In Display Camera, camera or monitor not found or cell out of range");
                    }
                }
                else {
                    Trace.WriteLine("In Display Camera, camera or monitor resource not found");
                }
            }
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }
}
