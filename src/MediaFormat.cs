/*
 * Defines a fixed set of format instances, each only a display name, compared by reference because
 * the type has no equality override. An explicit cast maps text format identifiers to an instance,
 * instances map to MIME types, and CompareTo ranks them by position in a quality list so that
 * sorting puts the preferred format first.
 */
using System;
using System.Collections.Generic;

namespace Keppi
{
    public class MediaFormat : IComparable<MediaFormat>
    {
        public static readonly MediaFormat UNKNOWN = new MediaFormat("unknown");
        public static readonly MediaFormat UNSUPPORTED = new MediaFormat("(unsupported)");
        public static readonly MediaFormat MP3 = new MediaFormat("MP3");
        public static readonly MediaFormat AAC = new MediaFormat("AAC");
        public static readonly MediaFormat OPUS = new MediaFormat("Opus");
        public static readonly MediaFormat VORBIS = new MediaFormat("Vorbis");
        public static readonly MediaFormat FLAC = new MediaFormat("FLAC");
        public static readonly MediaFormat WMA = new MediaFormat("WMA");
        public static readonly MediaFormat WAV = new MediaFormat("WAV");
        public static readonly MediaFormat AC3 = new MediaFormat("AC-3");
        public static readonly MediaFormat MP4 = new MediaFormat("MP4");
        public static readonly MediaFormat F_3GPP = new MediaFormat("3GPP");

        private static readonly Dictionary<string, MediaFormat> s_formats = new Dictionary<string, MediaFormat>
        {
            { "m4a_dash", MP4 },
            { "m4a", MP4 },
            { "mp4", MP4 },
            { "3gp", F_3GPP },
            { "mp4a.40.2", AAC },
            { "aac", AAC },
            { "vorbis", VORBIS },
            { "mp3", MP3 },
            { "flac", FLAC },
            { "wma", WMA },
            { "wav", WAV }
        };

        private static readonly Dictionary<MediaFormat, string> s_MIMETypes = new Dictionary<MediaFormat, string>
        {
            { MP3, "audio/mpeg" },
            { AAC, "audio/aac" },
            { OPUS, "audio/opus" },
            { VORBIS, "audio/vorbis" },
            { FLAC, "audio/x-flac" },
            { WMA, "audio/x-ms-wma" },
            { WAV, "audio/vnd.wave" },
            { AC3, "audio/ac3" },
            { MP4, "audio/mp4" },
            { F_3GPP, "audio/3gpp" }
        };

        private const int MIN_PRECEDENCE = 0;

        /// <summary>
        /// Listed from most to least preferred; CompareTo relies on each format's index here.
        /// </summary>
        private static readonly List<MediaFormat> QualityOrder = new List<MediaFormat>
        {
            FLAC, OPUS, WMA, VORBIS, AAC, MP4, F_3GPP, MP3, AC3, WAV, UNKNOWN, UNSUPPORTED
        };

        private readonly string m_name;

        private MediaFormat(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Identifiers missing from the table yield UNSUPPORTED, and the lookup is case-sensitive,
        /// so "MP3" does not match "mp3". Opus and AC-3 have no identifier and never come from this
        /// cast.
        /// </summary>
        public static explicit operator MediaFormat (string str)
        {
            try
            {
                return s_formats[str];
            } catch (KeyNotFoundException)
            {
                return UNSUPPORTED;
            }
        }

        public string MIMEType
        {
            get
            {
                // UNKNOWN and UNSUPPORTED have no MIME entry, so the indexer throws
                // KeyNotFoundException for them.
                return s_MIMETypes[this];
            }
        }

        /// <summary>
        /// A format earlier in QualityOrder sorts first: FLAC against MP3 gives 0 - 7 = -7, so FLAC
        /// comes before MP3.
        /// </summary>
        public int CompareTo(MediaFormat other)
        {
            // Quicksort requires a negative number if x < y, positive if x > y, and 0 if x == y
            // The positive or negative magnitude is not significant
            return QualityOrder.IndexOf(this) - QualityOrder.IndexOf(other);
        }

        public override string ToString()
        {
            return m_name;
        }
    }
}
