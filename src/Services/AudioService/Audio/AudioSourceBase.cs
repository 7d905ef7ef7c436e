/*
 * Holds the shared, change-notifying state of a playable audio source: playing flag, live flag,
 * display name, input level and input volume. Each setter goes through SetProperty, which raises
 * PropertyChanged only when the value differs, so bound views refresh. Subclasses supply
 * StartPlaying and StopPlaying, and the shown ones set IsPlaying themselves. The properties are
 * virtual so a subclass can route one elsewhere, as the microphone source does with volume.
 */
using AudioOutputPlugin.Services.AudioService.Audio.Sources;
using Prism.Mvvm;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService.Audio
{
    abstract class AudioSourceBase : BindableBase, IAudioSource, IPlayable
    {
        bool _isPlaying;
        bool _isLive;
        string _friendlyName;
        int _liveInputLevel;
        int _liveInputVolume;

        public AudioSourceBase()
        {
        }

        public virtual bool IsPlaying
        {
            get
            {
                return _isPlaying;
            }
            set
            {
                SetProperty(ref _isPlaying, value);
            }
        }

        public virtual bool IsLive
        {
            get
            {
                return _isLive;
            }
            set
            {
                SetProperty(ref _isLive, value);
            }
        }

        public virtual string FriendlyName
        {
            get
            {
                return _friendlyName;
            }
            set
            {
                SetProperty(ref _friendlyName, value);
            }
        }

        public virtual int LiveInputLevel
        {
            get
            {
                return _liveInputLevel;
            }
            set
            {
                SetProperty(ref _liveInputLevel, value);
            }
        }

        public virtual int LiveInputVolume
        {
            get
            {
                return _liveInputVolume;
            }
            set
            {
                SetProperty(ref _liveInputVolume, value);
            }
        }

        /// <summary>
        /// Returns a Task so callers can await it; every shown implementation completes
        /// synchronously.
        /// </summary>
        public abstract Task StartPlaying();

        public abstract Task StopPlaying();
    }
}
