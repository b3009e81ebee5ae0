using System;

namespace Keppi
{
    /// <summary>
    /// Decodes one track into SampleSets of FrameLength seconds, numbered by SequenceNumber from 0.
    /// </summary>
    public abstract class AudioDecoder : IDisposable
    {
        public bool FileEnded { get; protected set; }

        /// <summary>
        /// The sequence number that the next decoded SampleSet gets.
        /// </summary>
        public int SequenceNumber { get; protected set; }

        protected int m_trackNumber;

        public abstract float SampleRate { get; }

        public abstract float FrameLength { get; }

        public abstract SampleSet Decode();

        public abstract void Seek(float position);

        public virtual void Dispose()
        {
        }
    }
}
