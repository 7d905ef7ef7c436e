using System.Collections.Generic;

namespace AudioOutputPlugin.Models
{
    /// <summary>
    /// The situation types that select a camera when they fire.
    /// </summary>
    class CameraSituationModel
    {
        public string Name { get; }
        public string CameraId { get; }
        public List<string> Situations { get; }
        public string SelectedSituation { get; set; }

        public CameraSituationModel(string name, string cameraId, List<string> situations)
        {
            Name = name;
            CameraId = cameraId;
            Situations = situations;
        }
    }
}
