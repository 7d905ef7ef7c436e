/*
 * Immutable description of an existing audio file: construction throws if the file is missing, and
 * a display name that fails IsValid falls back to the file name, so a file named b.mp3 is shown as
 * b.mp3.
 */
using AudioOutputPlugin.Extensions;
using System;
using System.IO;

namespace AudioOutputPlugin.Services.AudioService.Audio.Types
{
    class FileItem
    {
        public string Path { get; }
        public string FriendlyName { get; }

        public FileItem(string path, string friendlyName = "")
        {
            if (!File.Exists(path)) throw new ArgumentException("Path to the file must exist");

            Path = path;
            FriendlyName = friendlyName.IsValid() ? friendlyName : System.IO.Path.GetFileName(Path);
        }
    }
}
