using Pelco.Media.Pipeline;
using Prism.Events;
using System;
using System.Windows.Input;

namespace AudioOutputPlugin.Events
{
    /// <summary>
    /// One buffer of PCMU audio from the playing source, for every session that sends it on.
    /// </summary>
    class AudioEvent : PubSubEvent<ByteBuffer>
    {
    }

    /// <summary>
    /// Text for the banner; null hides it.
    /// </summary>
    class BannerMessageEvent : PubSubEvent<string>
    {
    }

    class KeyUpEvent : PubSubEvent<Key>
    {
    }

    class SettingsUpdatedEvent : PubSubEvent<string>
    {
    }

    class NotificationEventArgs : EventArgs
    {
        public string Message { get; }

        public NotificationEventArgs(string message)
        {
            Message = message;
        }
    }
}
