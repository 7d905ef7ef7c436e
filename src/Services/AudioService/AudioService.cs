/*
 * Central playback controller. At construction it turns every active capture endpoint into a
 * microphone source, and on request it builds file and placeholder sources. It keeps at most one
 * source playing: Play stops the current one before starting the next, and IsPlaying is true while
 * a current source is held. File sources are built from the compressor's output path, which may be
 * the original file.
 */
using AudioOutputPlugin.Extensions;
using AudioOutputPlugin.Services.AudioService.Audio;
using AudioOutputPlugin.Services.AudioService.Audio.Sources;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using AudioOutputPlugin.Services.Compressor;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService
{
    class AudioService : IAudioService
    {
        private IPlayable _currentPlayable;
        private ICompressor _compressor;

        public IEnumerable<IAudioSource> Microphones { get; }

        public bool IsPlaying => _currentPlayable != null;

        public AudioService(ICompressor compressor)
        {
            _compressor = compressor;

            var enumerator = new MMDeviceEnumerator();
            var rawMics = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            var mics = new List<IAudioSource>();

            // The loop index is stored as the device's index, which MicSource uses as the wave-in
            // device number and mixer id.
            for (int i = 0; i < rawMics.Count; i++)
            {
                mics.Add(new MicAudioSource(new MicDevice(rawMics[i], i)));
            }

            Microphones = mics;
        }

        public async Task<IAudioSource> AudioFile(FileItem fileItem)
        {
            IAudioSource source = null;

            if (fileItem == null) return source;

            // The compressor may return the original path or a cached copy; the FileItem is
            // rebuilt with the caller's display name so a cached copy is not shown under its hash
            // file name.
            var path = await _compressor.Compress(fileItem.Path);
            fileItem = new FileItem(path: path, friendlyName: fileItem.FriendlyName);
            source = new FileAudioSource(fileItem);
            return source;
        }

        public Task<IAudioSource> NullSource(string name)
        {
            IAudioSource source = null;

            if (!name.IsValid()) return Task.FromResult(source);

            source = new NullAudioSource(name);
            return Task.FromResult(source);
        }

        public async Task Play(IAudioSource source)
        {
            await Stop();

            // If the source is not playable, the previous one has already been stopped and nothing
            // plays.
            _currentPlayable = (source as IPlayable) ?? throw new ArgumentException("Source must be playable");
            await _currentPlayable.StartPlaying();
        }

        public async Task Stop()
        {
            if (IsPlaying)
            {
                await _currentPlayable.StopPlaying();
                // Cleared only after StopPlaying completes, so an exception there leaves the
                // source held.
                _currentPlayable = null;
            }
        }
    }
}
