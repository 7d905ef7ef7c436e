using AudioOutputPlugin.Services.Serenity.Models;
using Prism.Mvvm;

namespace AudioOutputPlugin.Models
{
    /// <summary>
    /// A VMS camera as the views list it; State is set by the compatibility test.
    /// </summary>
    class CameraModel : BindableBase
    {
        private AudioState _state;

        public string Id { get; }
        public string Name { get; }
        public string Ip { get; }

        public AudioState State
        {
            get => _state;
            set => SetProperty(ref _state, value);
        }

        public CameraModel(SerCamera camera)
        {
            Id = camera.CameraDevice.Id;
            Name = camera.CameraDevice.Name;
            Ip = camera.CameraDevice.Ip;
        }
    }
}
