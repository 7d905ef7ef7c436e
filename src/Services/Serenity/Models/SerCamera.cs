/*
 * Wraps a VxSdk Device and throws unless the device is non-null and of camera type, so every
 * instance holds a camera.
 */
using System;
using VxSdkNet;

namespace AudioOutputPlugin.Services.Serenity.Models
{
    class SerCamera
    {
        public Device CameraDevice { get; private set; }

        public SerCamera(Device device) {
            if (device == null || device.Type != Device.Types.Camera) {
                throw new Exception("A SerCamera can only be built with camera Device types");
            }

            CameraDevice = device;
        }
    }
}
