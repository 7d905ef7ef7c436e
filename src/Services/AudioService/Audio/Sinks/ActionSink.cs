/*
 * Pipeline sink that hands every buffer to a caller-supplied delegate and reports each write as
 * accepted by returning true.
 */
using Pelco.Media.Pipeline;
using System;

namespace AudioOutputPlugin.Services.AudioService.Audio.Sinks
{
    class ActionSink : SinkBase
    {
        private readonly Action<ByteBuffer> _action;

        public ActionSink(Action<ByteBuffer> action)
        {
            _action = action;
        }

        public override bool WriteBuffer(ByteBuffer buffer)
        {
            _action(buffer);
            return true;
        }
    }
}
