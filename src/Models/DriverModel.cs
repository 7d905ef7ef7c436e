namespace AudioOutputPlugin.Models
{
    /// <summary>
    /// A way of sending audio to a camera (ids in Services/Settings/Types/Const.cs); the enabled
    /// ones are tried in their order.
    /// </summary>
    class DriverModel
    {
        public bool Enabled { get; set; }
        public string Name { get; }
        public string Id { get; }

        public DriverModel(bool enabled, string name, string id)
        {
            Enabled = enabled;
            Name = name;
            Id = id;
        }
    }
}
