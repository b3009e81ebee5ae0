/*
 * Tests local playback end to end. FileStreamFactory turns a path or an M3U8 playlist into
 * MediaStreams, MediaFoundationDemuxer opens one, and MediaFoundationAudioDecoder fills a
 * DynamicSizeRingBuffer with numbered SampleSet blocks. XAudio2Output then takes those blocks from
 * the same buffer and reports a position that follows the time actually played. Each test writes
 * its own WAV or text files into a folder from TestMedia.TempFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Keppi.Tests
{
    public class LocalPlaybackTests
    {
        private const int RATE = 8000;
        // FrameLength 0.125 s at 8000 Hz.
        private const int BLOCK_FRAMES = 1000;

        /// <summary>
        /// Assert.Single fails the test unless the path yields exactly one stream. The decoder
        /// writes each block it decodes into the given buffer.
        /// </summary>
        private static MediaFoundationAudioDecoder Open(string path, DynamicSizeRingBuffer<SampleSet> buffer, out MediaStream stream)
        {
            IList<MediaStream> streams = FileStreamFactory.CreateStream(path);
            stream = Assert.Single(streams);
            return new MediaFoundationAudioDecoder(new MediaFoundationDemuxer(stream), buffer, 1);
        }

        [Fact]
        public void DecodesAWaveFileIntoNumberedBlocksAndSeeks()
        {
            string path = Path.Combine(TestMedia.TempFolder(), "tone.wav");
            // The asserts below expect that TestMedia.Wave numbers the samples so that frame f has
            // left sample 2f and right sample 2f+1: 2500 stereo frames at 8000 Hz, titled Tone.
            File.WriteAllBytes(path, TestMedia.Wave(2500, 2, RATE, "Tone"));
            var buffer = new DynamicSizeRingBuffer<SampleSet>(4);
            MediaStream stream;
            var decoder = Open(path, buffer, out stream);

            Assert.Equal("Tone", stream.Title);
            Assert.Equal(RATE, decoder.SampleRate);
            var blocks = new List<SampleSet>();
            // 2500 frames at 1000 per block give 3 blocks. The last block holds frames 2000 to
            // 2499.
            while (!decoder.FileEnded)
            {
                blocks.Add(decoder.Decode());
            }
            Assert.Equal(3, blocks.Count);
            // Each decoded block is expected in the ring buffer, in the same order. Its capacity
            // of 4 is above the 3 blocks, so none is pushed out.
            Assert.Equal(blocks, buffer);
            for (int i = 0; i < blocks.Count; i++)
            {
                Assert.Equal(i, blocks[i].SequenceNumber);
                Assert.Equal(BLOCK_FRAMES, blocks[i].Length);
            }
            // The stand-in's samples hold 1152 frames, so blocks are filled across their edges.
            for (int frame = 0; frame < 2500; frame++)
            {
                SampleSet block = blocks[frame / BLOCK_FRAMES];
                Assert.Equal((short)(2 * frame), block.GetLeftSample(frame % BLOCK_FRAMES));
                Assert.Equal((short)(2 * frame + 1), block.GetRightSample(frame % BLOCK_FRAMES));
            }
            // Frame 600 of the last block lies past the 500 frames left in the file, so it is
            // expected to be padded with silence.
            Assert.Equal(0, blocks[2].GetLeftSample(600));

            // Seek takes seconds: 0.25 s at 8000 Hz is frame 2000, so the next block should start
            // with left sample 2 × 2000 = 4000.
            decoder.Seek(0.25f);
            Assert.False(decoder.FileEnded);
            Assert.Equal((short)(2 * 2000), decoder.Decode().GetLeftSample(0));
            stream.Dispose();
        }

        [Fact]
        public void RefusesAFileThatIsNotAudio()
        {
            string path = Path.Combine(TestMedia.TempFolder(), "notes.txt");
            File.WriteAllText(path, "These are not the sounds you are looking for.");
            IList<MediaStream> streams = FileStreamFactory.CreateStream(path);

            // Listing a text file still gives a stream. The format is only refused when the
            // demuxer opens it.
            Assert.Throws<UnsupportedFileFormatException>(() => new MediaFoundationDemuxer(streams[0]));
        }

        [Fact]
        public void OpensThePlaylistEntriesInOrder()
        {
            string folder = TestMedia.TempFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            string absolute = Path.Combine(TestMedia.TempFolder(), "b.wav");
            File.WriteAllBytes(Path.Combine(folder, "sub", "a.wav"), TestMedia.Wave(10, 2, RATE, "Metadata title"));
            File.WriteAllBytes(absolute, TestMedia.Wave(10, 2, RATE));
            string playlist = Path.Combine(folder, "list.m3u8");
            // The playlist holds a header, an EXTINF line, a relative path, a blank line, a
            // comment and an absolute path. Only the two paths are expected to become streams,
            // with the relative one resolved against the playlist's folder.
            File.WriteAllText(playlist, "#EXTM3U\n#EXTINF:1,First track\nsub/a.wav\n\n# a comment\n" + absolute + "\n");

            IList<MediaStream> streams = FileStreamFactory.CreateStream(playlist);

            Assert.Equal(2, streams.Count);
            Assert.Equal(Path.Combine(folder, "sub", "a.wav"), streams[0].Origin);
            Assert.Equal("First track", streams[0].Title);
            // An entry titled by EXTINF keeps that title, while one without EXTINF prefers the
            // file's metadata.
            Assert.False(streams[0].PreferMetadataForTitle);
            Assert.Equal(absolute, streams[1].Origin);
            Assert.True(streams[1].PreferMetadataForTitle);
            // An EXTINF title is not replaced by the file's own.
            new MediaFoundationDemuxer(streams[0]);
            Assert.Equal("First track", streams[0].Title);
        }

        [Fact]
        public void XAudio2OutputQueuesBlocksAndFollowsPlayedTime()
        {
            string path = Path.Combine(TestMedia.TempFolder(), "long.wav");
            File.WriteAllBytes(path, TestMedia.Wave(8000, 2, RATE));
            var buffer = new DynamicSizeRingBuffer<SampleSet>(4);
            MediaStream stream;
            var decoder = Open(path, buffer, out stream);
            // The visualization has already decoded the first block.
            decoder.Decode();
            var output = new XAudio2Output(buffer) { Decoder = decoder };

            output.Play();
            Assert.Equal(2, decoder.SequenceNumber);
            Assert.Equal(PlaybackState.Playing, output.State);

            // Two blocks of 0.125 s are queued; after they have played the voice waits.
            Thread.Sleep(400);
            // Only 0.25 s is queued, and a starved voice counts no played samples. So after 400 ms
            // the position is expected to stay at 0.25 to three decimals.
            Assert.Equal(0.25f, output.Position, 3);
            // FillBuffer is expected to decode two more blocks, which brings SequenceNumber from 2
            // to 4. Playback resumes from 0.25 s, and the assert allows at most one block of
            // progress.
            output.FillBuffer();
            Assert.Equal(4, decoder.SequenceNumber);
            Assert.InRange(output.Position, 0.25f, 0.375f);

            Thread.Sleep(400);
            Assert.Equal(0.5f, output.Position, 3);
            // After Pause, FillBuffer still decodes and queues blocks, with SequenceNumber
            // reaching 6. The stopped voice plays nothing, so the position stays at 0.5 s through
            // the next 200 ms.
            output.Pause();
            output.FillBuffer();
            Assert.Equal(6, decoder.SequenceNumber);
            Thread.Sleep(200);
            Assert.Equal(0.5f, output.Position, 3);
            ((IDisposable)output).Dispose();
            stream.Dispose();
        }
    }
}
