/*
 * Plays decoded audio through an XAudio2 source voice and keeps up to NUM_BUFFERS buffers queued.
 * Decoder must be set before Play, which creates the voice and queues the first buffers. After
 * that, FillBuffer must be called repeatedly, as Visualization's Render does each frame, to
 * dispose played buffers and queue more. Audio comes from the shared master ring buffer when that
 * set is already decoded there, and is decoded fresh otherwise.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpDX;
using SharpDX.Multimedia;
using SharpDX.XAudio2;

namespace Keppi
{
    class XAudio2Output : IAudioOutput, System.IDisposable
    {
        private const int NUM_BUFFERS = 2;
        
        public string Name { get { return "XAudio2"; } }
        public PlaybackState State { get; private set; }
        /// <summary>
        /// Seconds played; for example, 88200 samples at 44100 Hz give 2.0. Returns 0 before Play
        /// and after Stop.
        /// </summary>
        public float Position
        {
            get
            {
                if (m_voice != null)
                {
                    // The voice counts every sample it has played since Play started it.
                    return m_voice.State.SamplesPlayed / Decoder.SampleRate;
                }
                else
                {
                    return 0;
                }
            }
        }
        public AudioDecoder Decoder { get; set; }
        public Playlist Playlist { get; set; }

        private XAudio2 m_device = new XAudio2();
        private SourceVoice m_voice;
        /// <summary>
        /// Streams of submitted buffers keyed by sequence number. They are kept alive until played,
        /// because the voice reads their memory after submission.
        /// </summary>
        private SortedList<int, DataStream> m_buffers = new SortedList<int, DataStream>();
        /// <summary>
        /// Number of buffers submitted since Play. It serves both as the next sequence number to
        /// send and as the basis for telling which buffers have finished.
        /// </summary>
        private int m_sentBuffers;
        private DynamicSizeRingBuffer<SampleSet> m_masterBuffer;
        private float m_sampleRate;

        public XAudio2Output(DynamicSizeRingBuffer<SampleSet> masterBuffer)
        {
            m_masterBuffer = masterBuffer;
            State = PlaybackState.NotStarted;
            // A mastering voice is required for source voices to be heard; this one is created
            // once and not kept in a field.
            new MasteringVoice(m_device);
        }

        public void Play()
        {
            m_sampleRate = Decoder.SampleRate;
            var format = new WaveFormat((int) m_sampleRate, 2);
            m_voice = new SourceVoice(m_device, format);
            m_sentBuffers = 0;
            for (int i = 0; i < NUM_BUFFERS; i++)
            {
                FillBufferInternal();
            }
            m_voice.Start();
            State = PlaybackState.Playing;
        }

        public void Stop()
        {
            if (m_voice != null)
            {
                m_voice.Stop();
                m_voice.FlushSourceBuffers();
                m_voice.DestroyVoice();
                m_voice = null;
            }
            foreach (DataStream stream in m_buffers.Values)
            {
                stream.Dispose();
            }
            m_buffers.Clear();

            State = PlaybackState.Stopped;
        }

        public void Pause()
        {
            // Pause and Unpause rely on Play having created the voice.
            m_voice.Stop();
            State = PlaybackState.Paused;
        }

        public void Unpause()
        {
            m_voice.Start();
            State = PlaybackState.Playing;
        }

        public void FillBuffer()
        {
            DisposePlayedBuffers();
            // A new rate is applied only once the queue is empty, so queued audio at the old rate
            // is not replayed at the new one. Until then the loop below adds nothing.
            if (Decoder.SampleRate != m_sampleRate && m_voice.State.BuffersQueued == 0)
            {
                HandleSampleRateChange(Decoder.SampleRate);
            }
            while (m_voice.State.BuffersQueued < NUM_BUFFERS && !Decoder.FileEnded
                    && Decoder.SampleRate == m_sampleRate)
            {
                FillBufferInternal();
            }
        }

        private void FillBufferInternal()
        {
            // Use the existing decoded audio if it's available, decode new audio otherwise
            SampleSet sampleSet;
            // If the master buffer's newest set is at or past m_sentBuffers, the set with that
            // sequence number is taken from it; otherwise the decoder produces the next one.
            if (!m_masterBuffer.Any() || m_masterBuffer.Last().SequenceNumber < m_sentBuffers)
            {
                sampleSet = Decoder.Decode();
            }
            else
            {
                sampleSet = m_masterBuffer.First(s => s.SequenceNumber == m_sentBuffers);
            }
            SendAudioToXAudio2(sampleSet, Decoder.FileEnded);
        }

        private void SendAudioToXAudio2(SampleSet audio, bool isLastSampleSet = false)
        {
            DataStream stream = DataStream.Create(audio.Samples, false, false);
            AudioBuffer buffer = new AudioBuffer(stream);
            buffer.Context = new System.IntPtr(audio.SequenceNumber);
            if (isLastSampleSet)
            {
                // Marks the final buffer when the decoder reports that the file has ended.
                buffer.Flags = BufferFlags.EndOfStream;
            }
            m_voice.SubmitSourceBuffer(buffer, null);
            m_sentBuffers++;
            m_buffers[audio.SequenceNumber] = stream;
        }

        private void DisposePlayedBuffers()
        {
            IList<int> keys = m_buffers.Keys;
            while (keys.Count > 0)
            {
                // Buffers played so far equal those sent minus those still queued. With 10 sent
                // and 2 queued, keys below 8 are disposed, and because the keys are sorted the
                // loop stops at the first one still in use.
                if (keys[0] < m_sentBuffers - m_voice.State.BuffersQueued)
                {
                    m_buffers.Values[0].Dispose();
                    m_buffers.Remove(keys[0]);
                }
                else
                {
                    // We've disposed all played buffers
                    break;
                }
            }
        }

        private void HandleSampleRateChange(float newSampleRate)
        {
            m_voice.SourceSampleRate = (int) newSampleRate;
            m_sampleRate = newSampleRate;
        }

        /// <summary>
        /// Explicit implementation, reached only through IDisposable; it stops playback before
        /// disposing the engine.
        /// </summary>
        void System.IDisposable.Dispose()
        {
            Stop();
            m_device.Dispose();
        }
    }
}
