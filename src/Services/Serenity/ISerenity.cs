/*
 * Declares asynchronous access to a VxSdkNet system: two camera lists, the situations, a settings
 * string to read and write, and subscribing a VXSystem event delegate to a list of situations.
 */
using AudioOutputPlugin.Services.Serenity.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using VxSdkNet;
using static VxSdkNet.VXSystem;

namespace AudioOutputPlugin.Services.Serenity
{
    internal interface ISerenity
    {
        bool Initialized { get; }

        Task<List<SerCamera>> GetCameras();

        Task<List<SerCamera>> GetAllCameras();

        Task<List<Situation>> GetSituations();

        Task<string> GetSettings();

        Task SetSettings(string settings);

        Task SubscribeSituationsAsync(List<Situation> situations, EventDelegate eventCallBack);

        /// <summary>
        /// Shows a camera on a numbered monitor; the cell number defaults to 0 when omitted.
        /// </summary>
        void DisplayCameraOnMonitor(string cameraId, int monitorNumber, int cellNumber = 0);
    }
}
