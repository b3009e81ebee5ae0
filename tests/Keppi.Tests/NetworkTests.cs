/*
 * Tests the network layer against a LoopbackServer, where each test registers bodies with Add
 * before the code under test requests them. The tests decode a served WAV, expand an RSS feed into
 * a first stream and queued URLs, reject a 404 page, compare a served version string with the
 * installed one, and treat a locked file as unwritable.
 */
using System;
using System.IO;
using System.Text;
using Keppi.Network;
using SharpDX.MediaFoundation;
using Xunit;

namespace Keppi.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its
    /// own server on its own port.
    /// </summary>
    public class NetworkTests : IDisposable
    {
        private readonly LoopbackServer m_server = new LoopbackServer();

        public void Dispose()
        {
            m_server.Dispose();
        }

        [Fact]
        public void OpensAWaveURLThatDecodesToItsFrames()
        {
            // The file has 2500 stereo frames at 8000 Hz, and the left sample of frame n holds 2n,
            // which the decode loop checks.
            m_server.Add("tone.wav", "audio/wav", TestMedia.Wave(2500, 2, 8000));
            string url = m_server.BaseURL + "tone.wav";

            using (MediaStream stream = NetworkStreamFactory.CreateStream(url))
            {
                Assert.Same(MediaFormat.WAV, stream.Format);
                Assert.True(stream.IsNetworkStream);
                Assert.False(stream.PreferMetadataForTitle);
                Assert.Equal("tone", stream.Title);
                Assert.Equal(url, stream.Origin);
                Assert.Null(stream.Tracks);
                // The attribute read under that GUID key is expected to be audio/vnd.wave, even
                // though the server sent audio/wav.
                Assert.Equal("audio/vnd.wave", stream.MediaFoundationStream.QueryInterfaceOrNull<MediaAttributes>().Get<string>(new Guid("fc358289-3cb6-460c-a424-b6681260375a")));

                var decoder = new MediaFoundationAudioDecoder(new MediaFoundationDemuxer(stream), new DynamicSizeRingBuffer<SampleSet>(4), 1);
                for (int block = 0; block < 3; block++)
                {
                    SampleSet samples = decoder.Decode();
                    // Each Decode is taken to hold 1000 frames, and the bound stops at frame 2500.
                    // For example, block 2 with i = 499 is frame 2499, whose left sample is 4998.
                    for (int i = 0; i < samples.Length && block * 1000 + i < 2500; i++)
                    {
                        Assert.Equal((short)(2 * (block * 1000 + i)), samples.GetLeftSample(i));
                    }
                }
                Assert.True(decoder.FileEnded);
                // The cast fails the test unless the stream is backed by a DownloadStream.
                Assert.Equal(1, ((DownloadStream)stream.DotNetStream).BufferFill);
            }
        }

        [Fact]
        public void OpensTheFirstEntryOfAPlaylistAndQueuesTheOthers()
        {
            m_server.Add("one.wav", "audio/wav", TestMedia.Wave(10, 2, 8000));
            string feed = String.Format("<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Feed</title>"
                + "<item><title>One</title><enclosure url=\"{0}one.wav\" type=\"audio/wav\" length=\"1\"/></item>"
                + "<item><title>Two</title><enclosure url=\"{0}two.wav\" type=\"audio/wav\" length=\"1\"/></item>"
                + "</channel></rss>", m_server.BaseURL);
            m_server.Add("feed.xml", "application/rss+xml", Encoding.UTF8.GetBytes(feed));

            using (MediaStream stream = NetworkStreamFactory.CreateStream(m_server.BaseURL + "feed.xml"))
            {
                Assert.Equal(m_server.BaseURL + "one.wav", stream.Origin);
                // The first enclosure becomes Origin and the remaining ones stay in Tracks as
                // URLs. two.wav is never registered, so it only has to be listed.
                Assert.Equal(new[] { m_server.BaseURL + "two.wav" }, stream.Tracks);
            }
        }

        [Fact]
        public void RefusesAURLThatYoutubeDlCannotUse()
        {
            // Unregistered paths answer 404, which the factory must report as a
            // YoutubeDlException.
            Assert.Throws<YoutubeDlException>(() => NetworkStreamFactory.CreateStream(m_server.BaseURL + "missing.html"));
        }

        [Fact]
        public void OffersAnUpdateOnlyWhenTheLatestVersionIsNewer()
        {
            YoutubeDlUpdater.LatestVersionURL = m_server.BaseURL + "LATEST_VERSION";
            // The trailing newline must be tolerated for the version to parse as 9999.12.31.
            m_server.Add("LATEST_VERSION", "text/plain", Encoding.ASCII.GetBytes("9999.12.31\n"));
            Version installed;
            Version latest;

            Assert.True(YoutubeDlUpdater.FindUpdate(out installed, out latest));
            Assert.Equal(new Version(9999, 12, 31), latest);

            // Add overwrites the entry, so the next request serves the installed version itself
            // and no update is offered.
            m_server.Add("LATEST_VERSION", "text/plain", Encoding.ASCII.GetBytes(installed.ToString()));
            Assert.False(YoutubeDlUpdater.FindUpdate(out installed, out latest));
        }

        [Fact]
        public void TakesAFileHeldOpenByAnotherAsNotWritable()
        {
            string path = Path.GetTempFileName();
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.False(Util.IsWritable(path));
            }
            Assert.True(Util.IsWritable(path));
            File.Delete(path);
        }
    }
}
