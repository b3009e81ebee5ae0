/*
 * Decodes the first audio stream of a demuxed file into fixed-length blocks of interleaved 16-bit
 * stereo PCM through a Media Foundation SourceReader. The constructor asks the reader for PCM
 * output and fixes the sample rate. Each Decode call fills one block of FrameLength seconds from
 * as many reader samples as it needs, carries the surplus of the last sample over to the next
 * call, and pushes the block into the shared ring buffer. Seek moves the reader and drops that
 * surplus.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using SharpDX;
using SharpDX.MediaFoundation;

namespace Keppi
{
    internal class MediaFoundationAudioDecoder : AudioDecoder, IDisposable
    {
        public MediaType UncompressedAudioFormat { get; private set; } = null;

        private SourceReader m_sourceReader;
        private DynamicSizeRingBuffer<SampleSet> m_buffer = null;
        /// <summary>
        /// Holds the last reader sample used, whose trailing frames not yet copied into a block are
        /// counted by m_unusedSamplesInPreviousSamples.
        /// </summary>
        private Sample m_previousSamples = null;
        private uint m_unusedSamplesInPreviousSamples = 0;

        private float m_sampleRate = 0;

        public override float SampleRate
        {
            get
            {
                return m_sampleRate;
            }
        }

        public override float FrameLength
        {
            get
            {
                return 0.125f;
            }
        }

        public MediaFoundationAudioDecoder(MediaFoundationDemuxer demuxer, DynamicSizeRingBuffer<SampleSet> buffer, int trackNumber) : base()
        {
            FileEnded = false;
            m_sourceReader = demuxer.SourceReader;
            m_buffer = buffer;
            m_trackNumber = trackNumber;

            try
            {
                using (MediaType mediaType = new MediaType())
                {
                    mediaType.Set(Attributes.MEDIA_TYPE_MAJOR_TYPE, Attributes.AUDIO);
                    mediaType.Set(Attributes.MEDIA_TYPE_SUBTYPE, Attributes.PCM);
                    mediaType.Set<uint>(Attributes.NUM_CHANNELS, 2); // M4A files are sometimes declared to have a different number of audio channels than they actually have

                    m_sourceReader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, mediaType);

                    // Reads back the type the reader negotiated; a sample rate already known on
                    // the stream takes precedence, and otherwise the negotiated rate is stored
                    // back onto the stream.
                    UncompressedAudioFormat = m_sourceReader.GetCurrentMediaType(SourceReaderIndex.FirstAudioStream);
                    int? sampleRate = demuxer.Stream.SampleRate;
                    if (!sampleRate.HasValue)
                    {
                        sampleRate = (int)UncompressedAudioFormat.Get<uint>(Attributes.SAMPLES_PER_SECOND);
                        demuxer.Stream.SampleRate = sampleRate;
                    }
                    m_sampleRate = sampleRate.Value;
                }
            }
            catch (SharpDXException e)
            {
                throw new UnsupportedFileFormatException("Unsupported file format", e);
            }
        }

        public override void Dispose()
        {
            UncompressedAudioFormat.Dispose();
            if (m_previousSamples != null)
            {
                m_previousSamples.Dispose();
            }
            base.Dispose();
        }

        public override SampleSet Decode()
        {
            Sample newSample;
            SampleSet sampleSet = new SampleSet(new short[CalculateBufferSize()], m_trackNumber, SequenceNumber++);
            int samplesToDecode = sampleSet.Length;

            if (m_unusedSamplesInPreviousSamples > 0)
            {
                // A frame is four bytes (two 16-bit channels), so this is the number of frames
                // already consumed from the kept sample.
                int skipSamples = (int)(m_previousSamples.TotalLength / 4 - m_unusedSamplesInPreviousSamples);
                samplesToDecode = CopyAudio(m_previousSamples, skipSamples, new ArrayView<short>(sampleSet.Samples, 0));
            }

            while (samplesToDecode > 0)
            {
                if (m_previousSamples != null)
                {
                    m_previousSamples.Dispose();
                }

                newSample = DecodeInternal();
                // At end of stream the block is still pushed, with its unfilled tail left at zero.
                if (newSample == null) // EOF reached
                {
                    FileEnded = true;
                    m_buffer.Push(sampleSet);
                    return sampleSet;
                }

                // The target view starts at the first unfilled short; CopyAudio returns how many
                // frames are still missing, or a negative surplus.
                samplesToDecode = CopyAudio(newSample, 0, new ArrayView<short>(sampleSet.Samples, (sampleSet.Length - samplesToDecode) * 2));
                m_previousSamples = newSample;
            }

            // At 44100 Hz, a block of 5512 frames gets 3000 from one sample, leaving 2512; a next
            // sample of 4000 frames returns -1488, so 1488 frames wait, and the next call skips
            // 4000 - 1488 = 2512.
            m_unusedSamplesInPreviousSamples = (uint)-samplesToDecode;

            m_buffer.Push(sampleSet);
            return sampleSet;
        }

        public override void Seek(float position)
        {
            // Media Foundation positions are in 100-nanosecond units, so seconds are scaled by
            // 10^7: 2.5 s becomes 25,000,000.
            m_sourceReader.SetCurrentPosition((long)(1e7f * position));
            FileEnded = false;

            if (m_previousSamples != null)
            {
                m_previousSamples.Dispose();
            }
            m_unusedSamplesInPreviousSamples = 0;
        }

        /// <summary>
        /// Media Foundation must be started before any decoder is built and shut down after all are
        /// disposed.
        /// </summary>
        public static void InitializeMediaFoundation()
        {
            MediaManager.Startup();
        }

        public static void ShutdownMediaFoundation()
        {
            MediaManager.Shutdown();
        }

        /// <summary>
        /// Any SharpDXException or the end-of-stream flag yields null, which Decode treats as end
        /// of file; only an Unexpected result also shows the localized error message.
        /// </summary>
        private Sample DecodeInternal()
        {
            int streamNo;
            SourceReaderFlags flags;
            long timestamp;
            Sample sample;

            try
            {
                sample = m_sourceReader.ReadSample(SourceReaderIndex.FirstAudioStream, SourceReaderControlFlags.None, out streamNo, out flags, out timestamp);
            }
            catch (SharpDXException e)
            {
                if (e.ResultCode == ResultCode.Unexpected)
                {
                    Util.ShowError("UnexpectedError");
                }
                return null;
            }

            if (flags.HasFlag(SourceReaderFlags.Endofstream))
            {
                return null;
            }

            return sample;
        }

        internal uint CalculateBufferSize()
        {
            // Frames per block times two channels: 0.125 × 44100 = 5512.5, truncated to 5512,
            // times 2 gives 11024 shorts.
            return (uint)(FrameLength * this.SampleRate) * 2;
        }

        private int CopyAudio(Sample source, int skipSamples, ArrayView<short> target)
        {
            MediaBuffer mediaBuffer = source.ConvertToContiguousBuffer();
            int maxLength;
            int currentLength;
            // Skips whole frames at four bytes each; availableValues counts the remaining shorts,
            // and only as many as fit in the target are copied.
            IntPtr data = mediaBuffer.Lock(out maxLength, out currentLength) + 4 * skipSamples;
            int availableValues = currentLength / 2 - 2 * skipSamples;
            Marshal.Copy(data, target.Array, target.Offset, Math.Min(availableValues, target.Count));
            mediaBuffer.Unlock();
            mediaBuffer.Dispose();
            // Both counts are in shorts, so halving gives frames; a negative result is the surplus
            // left in the source.
            return (target.Count - availableValues) / 2;
        }

        private static class Attributes
        {
            public static readonly Guid SAMPLES_PER_SECOND = new Guid(0x5faeeae7, 0x0290, 0x4c31, 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba);
            public static readonly Guid MEDIA_TYPE_MAJOR_TYPE = new Guid(0x48eba18e, 0xf8c9, 0x4687, 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f);
            public static readonly Guid MEDIA_TYPE_SUBTYPE = new Guid(0xf7e34c9a, 0x42e8, 0x4714, 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5);
            public static readonly Guid NUM_CHANNELS = new Guid(0x37e48bf5, 0x645e, 0x4c5b, 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a);

            public static readonly Guid AUDIO = new Guid("73647561-0000-0010-8000-00AA00389B71");
            public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        }
    }
}
