/*
 * Pipeline sink that publishes each incoming buffer as an AudioEvent on the shared event
 * aggregator, so subscribers get audio without holding the pipeline; every write returns true.
 */
using AudioOutputPlugin.Events;
using AudioOutputPlugin.Types;
using Pelco.Media.Pipeline;

namespace AudioOutputPlugin.Services.AudioService.Audio.Sinks
{
    class EventSink : SinkBase
    {
        public EventSink()
        {
        }

        public override bool WriteBuffer(ByteBuffer buffer)
        {
            Utilities.I.EventAggregator.GetEvent<AudioEvent>().Publish(buffer);
            return true;
        }
    }
}
