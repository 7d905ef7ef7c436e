using System.Collections.Generic;

namespace AudioOutputPlugin.Models
{
    /// <summary>
    /// The plug-in's settings as stored in the VMS data object. Available cameras and situations
    /// come from the VMS on each load, so they are kept in fields that are not stored.
    /// </summary>
    class SettingsModel
    {
        #region Private fields
        private List<CameraModel> _availableCameras = new List<CameraModel>();
        private List<string> _availableSituations = new List<string>();
        #endregion

        #region Public properties
        public bool CompressorEnabled { get; set; }
        public double CompressorThreshold { get; set; }
        public double CompressorRatio { get; set; }
        public bool ManualNetworkEnabled { get; set; }
        /// <summary>
        /// The first three parts of the address the RTSP server is offered on, e.g. "192.168.1".
        /// </summary>
        public string ManualNetwork { get; set; }
        public string CamUsername { get; set; }
        public string CamPassword { get; set; }
        public bool SelectCameraOnSituation { get; set; }
        public string SelectedAudioSourceName { get; set; }
        public List<DriverModel> Drivers { get; set; } = new List<DriverModel>();
        public List<BlacklistCameraModel> BlacklistCameras { get; set; } = new List<BlacklistCameraModel>();
        public List<CameraSituationModel> CameraSituationList { get; set; } = new List<CameraSituationModel>();
        #endregion

        #region Public functions
        public List<CameraModel> GetAvailableCameras()
        {
            return _availableCameras;
        }

        public void SetAvailableCameras(List<CameraModel> cameras)
        {
            _availableCameras = cameras;
        }

        public List<string> GetAvailableSituations()
        {
            return _availableSituations;
        }

        public void SetAvailableSituations(List<string> situations)
        {
            _availableSituations = situations;
        }
        #endregion
    }
}
