// Stand-in for the Pelco.Media library: a tiny media pipeline (buffers, sources, sinks, transforms, tee).
using System;
using System.Collections.Generic;

namespace Pelco.Media.Pipeline
{
    public class ByteBuffer
    {
        private byte[] _data = new byte[0];

        public ByteBuffer()
        {
        }

        public ByteBuffer(byte[] data, int offset, int length, bool readOnly)
        {
            Write(data, offset, length);
        }

        public enum PositionOrigin { Begin, Current, End }

        public DateTime TimeReference { get; set; }
        public object UserData { get; set; }
        public int Length { get; private set; }
        public int Position { get; private set; }

        public void Write(byte[] data, int offset, int count)
        {
            if (Length + count > _data.Length)
                Array.Resize(ref _data, Math.Max(Length + count, _data.Length * 2));
            Buffer.BlockCopy(data, offset, _data, Length, count);
            Length += count;
        }

        public byte[] ReadBytes(int count)
        {
            count = Math.Max(0, Math.Min(count, Length - Position));
            var result = new byte[count];
            Buffer.BlockCopy(_data, Position, result, 0, count);
            Position += count;
            return result;
        }

        public void SetPosition(int offset, PositionOrigin origin)
        {
            int start = origin == PositionOrigin.Begin ? 0 : origin == PositionOrigin.Current ? Position : Length;
            Position = Math.Max(0, Math.Min(Length, start + offset));
        }

        public byte[] ToArray()
        {
            var result = new byte[Length];
            Buffer.BlockCopy(_data, 0, result, 0, Length);
            return result;
        }
    }

    public interface ISink
    {
        bool WriteBuffer(ByteBuffer buffer);
        void Start();
        void Stop();
    }

    public interface ISource
    {
        ISink Downstream { get; set; }
        void Start();
        void Stop();
    }

    public abstract class SourceBase : ISource
    {
        public ISink Downstream { get; set; }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        protected bool PushBuffer(ByteBuffer buffer)
        {
            var downstream = Downstream;
            return downstream != null && downstream.WriteBuffer(buffer);
        }
    }

    public abstract class SinkBase : ISink
    {
        public abstract bool WriteBuffer(ByteBuffer buffer);

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }
    }

    public abstract class TransformBase : SourceBase, ISink
    {
        public abstract bool WriteBuffer(ByteBuffer buffer);
    }

    public class MediaPipeline
    {
        private readonly List<ISource> _sources = new List<ISource>();
        private readonly List<TransformBase> _transforms = new List<TransformBase>();
        private readonly List<ISink> _sinks = new List<ISink>();

        public static Builder CreateBuilder() => new Builder();

        public void Start()
        {
            _sinks.ForEach(s => s.Start());
            _transforms.ForEach(t => t.Start());
            _sources.ForEach(s => s.Start());
        }

        public void Stop()
        {
            _sources.ForEach(s => s.Stop());
            _transforms.ForEach(t => t.Stop());
            _sinks.ForEach(s => s.Stop());
        }

        public class Builder
        {
            private readonly MediaPipeline _pipeline = new MediaPipeline();
            private ISource _last;

            public Builder Source(ISource source) => Add(_pipeline._sources, source, false, source);

            public Builder Transform(TransformBase transform) => Add(_pipeline._transforms, transform, true, transform);

            public Builder Sink(ISink sink) => Add(_pipeline._sinks, sink, true, null);

            public MediaPipeline Build() => _pipeline;

            // Elements are listed once even when they appear in several chains.
            private Builder Add<T>(List<T> list, T item, bool link, ISource next)
            {
                if (link)
                    _last.Downstream = (ISink)item;
                if (!list.Contains(item))
                    list.Add(item);
                _last = next;
                return this;
            }
        }
    }
}

namespace Pelco.Media.Pipeline.Sinks
{
    public class TeeSink : SinkBase
    {
        private readonly List<TeeSource> _sources = new List<TeeSource>();

        // The stand-in hands buffers on synchronously, so maxQueueSize is accepted but not used.
        public TeeSink(int maxQueueSize)
        {
        }

        public SourceBase CreateSource()
        {
            var source = new TeeSource();
            _sources.Add(source);
            return source;
        }

        public override bool WriteBuffer(ByteBuffer buffer)
        {
            byte[] data = buffer.ToArray();
            bool ok = true;
            foreach (var source in _sources)
            {
                var copy = new ByteBuffer(data, 0, data.Length, true) { TimeReference = buffer.TimeReference, UserData = buffer.UserData };
                copy.SetPosition(buffer.Position, ByteBuffer.PositionOrigin.Begin);
                ok &= source.Push(copy);
            }
            return ok;
        }

        private class TeeSource : SourceBase
        {
            public bool Push(ByteBuffer buffer) => PushBuffer(buffer);
        }
    }
}
