/*
 * Unit tests for shared helpers: encoding detection in StringDecoder, resource lookups, the
 * ordering and pop limits of DynamicSizeRingBuffer, Util.CopyWithin on overlapping ranges, and the
 * casts and sort order of MediaFormat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Keppi.Tests
{
    public class StringDecoderTests
    {
        [Fact]
        public void DecodesDetectedWindows1252()
        {
            // Without this provider, GetEncoding(1252) throws on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            const string text = "Les élèves étaient très fâchés à cause de la pluie qui tombait sur la forêt. Où êtes-vous allé? Ça va très bien, merci.";
            // Accented letters become single bytes above 0x7F, such as é as 0xE9, and these are
            // not valid UTF-8, so the code page has to be detected.
            byte[] bytes = Encoding.GetEncoding(1252).GetBytes(text);

            Assert.Equal(text, StringDecoder.Decode(new MemoryStream(bytes)));
        }

        [Fact]
        public void FallsBackToUtf8WhenNothingIsDetected()
        {
            // 0x80 and 0x81 are lone continuation bytes, and UTF-8 decoding turns each one into
            // U+FFFD.
            Assert.Equal("\uFFFD\uFFFD", StringDecoder.Decode(new MemoryStream(new byte[] { 0x80, 0x81 })));
        }
    }

    public class TranslationStringsTests
    {
        [Fact]
        public void ResolvesTheKeysThatErrorsUse()
        {
            // ResourceManager lookups follow the current UI culture, so these English texts expect
            // the neutral resources.
            Assert.Equal("This URL is not supported by this application", Util.Resources.GetString("UnsupportedWebsite"));
            Assert.Equal("Error", TranslationStrings.Error);
        }
    }

    public class DynamicSizeRingBufferTests
    {
        private static DynamicSizeRingBuffer<int> Wrapped()
        {
            // Capacity 4 with items 2, 3, 4 in slots 2, 3 and 0.
            var buffer = new DynamicSizeRingBuffer<int>(4);
            for (int i = 0; i < 5; i++)
            {
                buffer.Push(i);
            }
            // Removes the two oldest items, 0 and 1.
            buffer.PopMultiple(2);
            return buffer;
        }

        [Fact]
        public void KeepsOrderWhenWrappingAndGrowingWhileWrapped()
        {
            var buffer = Wrapped();
            Assert.Equal(new[] { 2, 3, 4 }, buffer.ToArray());

            // The fourth item fills the ring, so it grows with the read index past the write index.
            buffer.Push(5);
            buffer.Push(6);
            Assert.Equal(new[] { 2, 3, 4, 5, 6 }, buffer.ToArray());
            Assert.Equal(5, buffer.Count);
            // Read yields 2, the oldest item, so growing kept the front of the queue in place.
            Assert.Equal(2, buffer.Read());
        }

        [Fact]
        public void RefusesToPopMoreThanItHolds()
        {
            var flat = new DynamicSizeRingBuffer<int>(4);
            flat.Push(1);
            Assert.Throws<ArgumentException>(() => flat.PopMultiple(2));

            var wrapped = Wrapped();
            // The wrapped buffer holds 3 items: asking for 4 throws, while asking for exactly 3
            // empties it.
            Assert.Throws<ArgumentException>(() => wrapped.PopMultiple(4));
            wrapped.PopMultiple(3);
            Assert.Equal(0, wrapped.Count);
        }

        [Fact]
        public void CopyWithinKeepsAnOverlappingSource()
        {
            var items = new List<int> { 1, 2, 3, 4 };
            // Copies 3 items from index 0 to index 1 within the same list. A plain front-to-back
            // copy would give 1, 1, 1, 1, so the source must be read before it is overwritten.
            Util.CopyWithin(items, 0, 1, 3);
            Assert.Equal(new[] { 1, 1, 2, 3 }, items);
        }
    }

    public class MediaFormatTests
    {
        [Fact]
        public void CastsKnownKeysAndRefusesOthers()
        {
            Assert.Same(MediaFormat.AAC, (MediaFormat)"mp4a.40.2");
            Assert.Same(MediaFormat.MP4, (MediaFormat)"m4a_dash");
            // An unknown key gives UNSUPPORTED instead of throwing. Assert.Same shows that the
            // casts return the shared static instances.
            Assert.Same(MediaFormat.UNSUPPORTED, (MediaFormat)"opus");
        }

        [Fact]
        public void SortsBestQualityFirst()
        {
            var formats = new List<MediaFormat> { MediaFormat.UNSUPPORTED, MediaFormat.MP3, MediaFormat.WAV, MediaFormat.AAC, MediaFormat.FLAC };
            // List.Sort uses MediaFormat's own comparison, which ranks WAV below MP3 and
            // UNSUPPORTED last.
            formats.Sort();

            Assert.Equal(new[] { MediaFormat.FLAC, MediaFormat.AAC, MediaFormat.MP3, MediaFormat.WAV, MediaFormat.UNSUPPORTED }, formats);
        }
    }
}
