/*
 * Declares a settings service that loads and saves a SettingsModel asynchronously and exposes the
 * situations to subscribe to and a CameraSituationModel list.
 */
using AudioOutputPlugin.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using VxSdkNet;

namespace AudioOutputPlugin.Services.Settings
{
    internal interface ISettings
    {
        bool Initialized { get; }

        Task<SettingsModel> GetSettings();

        Task SaveSettings(SettingsModel model);

        List<Situation> GetSubscriptionSituations();

        List<CameraSituationModel> GetCameraSituations();

        /// <summary>
        /// The select-on-situation flag and the selected audio source name are read and written
        /// synchronously.
        /// </summary>
        bool GetSelectOnSituation();

        void SetSelectOnSituation(bool onOff);

        Task UpdateSituations();

        string GetSelectedAudioSourceName();

        void SetSelectedAudioSourceName(string name);
    }
}
