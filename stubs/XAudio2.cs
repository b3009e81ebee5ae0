// Stand-in for SharpDX.XAudio2 (an audio device), which the registry here does not serve. It holds
// only the members that XAudio2Output calls, with the real signatures. No sound is made: a source
// voice plays its queued buffers by the clock from Start, at its sample rate, and State reports
// what it has played as XAudio2 does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SharpDX.Multimedia;

namespace SharpDX.XAudio2
{
    public class XAudio2 : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class MasteringVoice
    {
        public MasteringVoice(XAudio2 device)
        {
        }
    }

    [Flags]
    public enum BufferFlags
    {
        None = 0,
        EndOfStream = 0x40
    }

    public class AudioBuffer
    {
        public BufferFlags Flags;
        public int AudioBytes;
        public IntPtr Context;

        public AudioBuffer(DataStream stream)
        {
            AudioBytes = (int)stream.Length;
        }
    }

    public struct VoiceState
    {
        public IntPtr CurrentBufferContext;
        public int BuffersQueued;
        public long SamplesPlayed;
    }

    public class SourceVoice
    {
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private readonly int m_blockAlign;
        private readonly Queue<AudioBuffer> m_queue = new Queue<AudioBuffer>();
        private int m_sampleRate;
        private bool m_running;
        private double m_lastTime;
        private double m_pendingSamples;
        private long m_playedOfHead;
        private long m_samplesPlayed;

        public SourceVoice(XAudio2 device, WaveFormat sourceFormat)
        {
            m_sampleRate = sourceFormat.SampleRate;
            m_blockAlign = sourceFormat.BlockAlign;
        }

        /// <summary>
        /// SamplesPlayed counts the samples played since the voice was started; time spent stopped or
        /// with an empty queue plays nothing.
        /// </summary>
        public VoiceState State
        {
            get
            {
                Advance();
                return new VoiceState
                {
                    CurrentBufferContext = m_queue.Count > 0 ? m_queue.Peek().Context : IntPtr.Zero,
                    BuffersQueued = m_queue.Count,
                    SamplesPlayed = m_samplesPlayed
                };
            }
        }

        public int SourceSampleRate
        {
            set
            {
                Advance();
                m_sampleRate = value;
            }
        }

        public void Start()
        {
            Advance();
            m_running = true;
        }

        public void Stop()
        {
            Advance();
            m_running = false;
        }

        public void SubmitSourceBuffer(AudioBuffer bufferRef, uint[] decodedXMWAPacketInfo)
        {
            Advance();
            m_queue.Enqueue(bufferRef);
        }

        public void FlushSourceBuffers()
        {
            Advance();
            m_queue.Clear();
            m_playedOfHead = 0;
        }

        public void DestroyVoice()
        {
            Stop();
            m_queue.Clear();
        }

        private void Advance()
        {
            double now = m_clock.Elapsed.TotalSeconds;
            if (m_running)
            {
                m_pendingSamples += (now - m_lastTime) * m_sampleRate;
            }
            m_lastTime = now;

            while (m_queue.Count > 0 && m_pendingSamples >= 1)
            {
                long bufferSamples = m_queue.Peek().AudioBytes / m_blockAlign;
                long played = Math.Min((long)m_pendingSamples, bufferSamples - m_playedOfHead);
                m_playedOfHead += played;
                m_samplesPlayed += played;
                m_pendingSamples -= played;
                if (m_playedOfHead == bufferSamples)
                {
                    m_queue.Dequeue();
                    m_playedOfHead = 0;
                }
            }
            if (m_queue.Count == 0)
            {
                // A starved voice plays silence, which does not count.
                m_pendingSamples = 0;
            }
        }
    }
}
