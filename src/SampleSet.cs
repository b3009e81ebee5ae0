/*
 * Holds one block of interleaved stereo 16-bit samples, left then right in each frame, tagged with
 * its track and sequence number.
 */
using System;

namespace Keppi
{
    public class SampleSet
    {
        public short[] Samples;
        public int TrackNumber;
        public int SequenceNumber;

        public int Length {
            get
            {
                // Counts frames, not shorts; an odd trailing short is ignored.
                return (Samples.Length / 2);
            }
        }

        public int ByteLength
        {
            get
            {
                return Buffer.ByteLength(Samples);
            }
        }

        public SampleSet(short[] samples, int trackNumber, int sequenceNumber)
        {
            Samples = samples;
            TrackNumber = trackNumber;
            SequenceNumber = sequenceNumber;
        }

        public short GetLeftSample(int index)
        {
            return Samples[2 * index];
        }

        public short GetRightSample(int index)
        {
            return Samples[(2 * index) + 1];
        }

        public short GetMeanSample(int index)
        {
            // The sum is formed as an int, so it cannot overflow: 32767 and 32767 average to
            // 32767.
            return (short)((GetLeftSample(index) + GetRightSample(index)) / 2);
        }
    }
}
