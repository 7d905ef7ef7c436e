namespace AudioOutputPlugin.Models
{
    /// <summary>
    /// A camera left out of discovery; stored in the settings.
    /// </summary>
    class BlacklistCameraModel
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public BlacklistCameraModel()
        {
        }

        public BlacklistCameraModel(CameraModel camera)
        {
            Id = camera.Id;
            Name = camera.Name;
        }
    }
}
