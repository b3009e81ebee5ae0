// Part of the SharpDX.MediaFoundation stand-in: the media source behind its SourceReader. It reads
// 16-bit PCM WAV from a .NET stream and hands out PCM in samples of SAMPLE_FRAMES frames, converting
// mono to the two channels that an output type may ask for.
using System;
using System.IO;
using System.Text;

namespace SharpDX.MediaFoundation
{
    internal class WaveSource
    {
        // Errors carry their descriptions, as SharpDX looks unknown ones up in Windows.
        public static readonly ResultDescriptor UnsupportedByteStreamType = Error(0xC00D36C4, "MF_E_UNSUPPORTED_BYTESTREAM_TYPE", "The byte stream type of the given URL is unsupported.");
        public static readonly ResultDescriptor InvalidMediaType = Error(0xC00D36B4, "MF_E_INVALIDMEDIATYPE", "The data specified for the media type is invalid, inconsistent, or not supported by this object.");
        public static readonly ResultDescriptor InvalidRequest = Error(0xC00D36B2, "MF_E_INVALIDREQUEST", "The request is invalid in the current state.");
        public static readonly ResultDescriptor AttributeNotFound = Error(0xC00D36E6, "MF_E_ATTRIBUTENOTFOUND", "The requested attribute was not found.");
        public static readonly ResultDescriptor UnsupportedService = Error(0xC00D36BA, "MF_E_UNSUPPORTED_SERVICE", "The object does not support the specified service.");
        public static readonly ResultDescriptor ReadFailed = Error(0x80004005, "E_FAIL", "Reading the byte stream failed.");

        public static readonly Guid MetadataProviderService = new Guid("db214084-58a4-4d2e-b84f-6f755b2f7a0d");

        private static readonly Guid MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static readonly Guid SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static readonly Guid NUM_CHANNELS = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
        private static readonly Guid SAMPLES_PER_SECOND = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        private static readonly Guid AUDIO = new Guid("73647561-0000-0010-8000-00AA00389B71");
        private static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");

        // Not a divisor of the decoder's blocks, so blocks are filled across sample boundaries.
        private const int SAMPLE_FRAMES = 1152;

        private readonly Stream m_stream;
        private readonly int m_channels;
        private readonly int m_sampleRate;
        private readonly long m_dataOffset;
        private readonly long m_frameCount;
        private int m_outputChannels;
        private long m_frame;

        public bool Selected = true;
        public string Title;

        public WaveSource(Stream stream)
        {
            m_stream = stream;
            var reader = new BinaryReader(stream, Encoding.ASCII, true);
            try
            {
                if (ReadTag(reader) != "RIFF")
                {
                    throw Unsupported();
                }
                reader.ReadUInt32();
                if (ReadTag(reader) != "WAVE")
                {
                    throw Unsupported();
                }
                // Chunks are read up to "data"; a title is found only in a LIST chunk before it.
                while (true)
                {
                    string tag = ReadTag(reader);
                    long size = reader.ReadUInt32();
                    if (tag == "fmt ")
                    {
                        byte[] format = reader.ReadBytes((int)size);
                        // Only 16-bit integer PCM gets past this check, while the WAV source of
                        // Media Foundation also reads other PCM sample sizes and float audio.
                        if (format.Length < 16 || BitConverter.ToUInt16(format, 0) != 1 || BitConverter.ToUInt16(format, 14) != 16)
                        {
                            throw Unsupported();
                        }
                        m_channels = BitConverter.ToUInt16(format, 2);
                        m_sampleRate = BitConverter.ToInt32(format, 4);
                    }
                    else if (tag == "data")
                    {
                        if (m_channels < 1 || m_channels > 2)
                        {
                            throw Unsupported();
                        }
                        m_dataOffset = stream.Position;
                        m_frameCount = size / (2 * m_channels);
                        break;
                    }
                    else if (tag == "LIST")
                    {
                        ReadInfo(reader.ReadBytes((int)size));
                    }
                    else
                    {
                        reader.ReadBytes((int)size);
                    }
                    if (size % 2 == 1)
                    {
                        reader.ReadByte();
                    }
                }
            }
            catch (IOException)
            {
                // A stream that ends or fails inside the header is no WAV file either.
                throw Unsupported();
            }
            m_outputChannels = m_channels;
        }

        public void SetOutputType(MediaType type)
        {
            if (type.Get<Guid>(MAJOR_TYPE) != AUDIO || type.Get<Guid>(SUBTYPE) != PCM)
            {
                throw new SharpDXException(InvalidMediaType);
            }
            uint channels = type.Get<uint>(NUM_CHANNELS);
            if (channels < m_channels || channels > 2)
            {
                throw new SharpDXException(InvalidMediaType);
            }
            m_outputChannels = (int)channels;
        }

        public MediaType GetOutputType()
        {
            var type = new MediaType();
            type.Set(MAJOR_TYPE, AUDIO);
            type.Set(SUBTYPE, PCM);
            type.Set(NUM_CHANNELS, (uint)m_outputChannels);
            type.Set(SAMPLES_PER_SECOND, (uint)m_sampleRate);
            return type;
        }

        public Sample Read(out SourceReaderFlags flags, out long timestamp)
        {
            if (!Selected)
            {
                throw new SharpDXException(InvalidRequest);
            }
            timestamp = m_frame * 10000000L / m_sampleRate;
            int frames = (int)Math.Min(SAMPLE_FRAMES, m_frameCount - m_frame);
            if (frames <= 0)
            {
                flags = SourceReaderFlags.Endofstream;
                return null;
            }

            byte[] input = new byte[frames * 2 * m_channels];
            m_stream.Position = m_dataOffset + m_frame * 2 * m_channels;
            int read = 0;
            try
            {
                while (read < input.Length)
                {
                    int count = m_stream.Read(input, read, input.Length - read);
                    if (count == 0)
                    {
                        break;
                    }
                    read += count;
                }
            }
            catch (IOException)
            {
                throw new SharpDXException(ReadFailed);
            }
            frames = read / (2 * m_channels);
            m_frame += frames;

            byte[] output = new byte[frames * 2 * m_outputChannels];
            for (int frame = 0; frame < frames; frame++)
            {
                for (int channel = 0; channel < m_outputChannels; channel++)
                {
                    // Mono fills every output channel from its one channel.
                    int source = (frame * m_channels + Math.Min(channel, m_channels - 1)) * 2;
                    int target = (frame * m_outputChannels + channel) * 2;
                    output[target] = input[source];
                    output[target + 1] = input[source + 1];
                }
            }
            flags = SourceReaderFlags.None;
            return new Sample(output);
        }

        public void Seek(long position)
        {
            m_frame = Math.Max(0, Math.Min(m_frameCount, position * m_sampleRate / 10000000L));
        }

        private void ReadInfo(byte[] list)
        {
            if (Encoding.ASCII.GetString(list, 0, 4) != "INFO")
            {
                return;
            }
            int offset = 4;
            while (offset + 8 <= list.Length)
            {
                string tag = Encoding.ASCII.GetString(list, offset, 4);
                int size = BitConverter.ToInt32(list, offset + 4);
                if (tag == "INAM")
                {
                    Title = Encoding.UTF8.GetString(list, offset + 8, size).TrimEnd('\0');
                }
                offset += 8 + size + size % 2;
            }
        }

        private static string ReadTag(BinaryReader reader)
        {
            byte[] tag = reader.ReadBytes(4);
            if (tag.Length < 4)
            {
                throw new EndOfStreamException();
            }
            return Encoding.ASCII.GetString(tag);
        }

        private static ResultDescriptor Error(uint code, string name, string description)
        {
            return new ResultDescriptor(unchecked((int)code), "SharpDX.MediaFoundation", name, name, description);
        }

        private static SharpDXException Unsupported()
        {
            return new SharpDXException(UnsupportedByteStreamType);
        }
    }
}
