using System;

namespace AudioOutputPlugin.Services.Loaded
{
    /// <summary>
    /// Tells the views when the plug-in's settings are in and the work can begin.
    /// </summary>
    internal interface ILoaded
    {
        event EventHandler Initialized;
    }
}
