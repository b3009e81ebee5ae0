using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SharpDX.MediaFoundation;

namespace Keppi.Network
{
    public static class NetworkStreamFactory
    {
        // MF_BYTESTREAM_CONTENT_TYPE
        private static readonly Guid CONTENT_TYPE = new Guid("fc358289-3cb6-460c-a424-b6681260375a");

        /// <summary>
        /// youtube-dl resolves the page to its formats, and the best one that carries audio is
        /// downloaded into the stream. A playlist opens its first entry, and the other entries'
        /// URLs go to the stream's Tracks. youtube-dl failing ends in YoutubeDlException.
        /// </summary>
        public static MediaStream CreateStream(string url)
        {
            JsonElement info = GetInfo(url);
            JsonElement entries;
            if (!info.TryGetProperty("entries", out entries))
            {
                return CreateStream(url, info, null);
            }

            List<string> urls = entries.EnumerateArray().Select(entry => GetString(entry, "url")).ToList();
            if (urls.Count == 0)
            {
                throw new YoutubeDlException("The playlist has no entries");
            }
            return CreateStream(urls[0], GetInfo(urls[0]), new TrackList(urls.Skip(1)));
        }

        private static MediaStream CreateStream(string url, JsonElement info, TrackList tracks)
        {
            JsonElement format = ChooseFormat(info);
            MediaFormat mediaFormat = Cast(format);
            string contentType;
            try
            {
                contentType = mediaFormat.MIMEType;
            }
            catch (KeyNotFoundException e)
            {
                throw new UnsupportedFileFormatException("No supported audio format", e);
            }

            var headers = new Dictionary<string, string>();
            JsonElement httpHeaders;
            if (format.TryGetProperty("http_headers", out httpHeaders))
            {
                foreach (JsonProperty header in httpHeaders.EnumerateObject())
                {
                    headers[header.Name] = header.Value.GetString();
                }
            }
            var download = new DownloadStream(new Uri(GetString(format, "url")), headers);
            var byteStream = new ByteStream(download);
            using (MediaAttributes attributes = byteStream.QueryInterfaceOrNull<MediaAttributes>())
            {
                attributes?.Set(CONTENT_TYPE, contentType);
            }

            var stream = new MediaStream(byteStream, mediaFormat, GetString(info, "title"));
            stream.Origin = url;
            stream.IsNetworkStream = true;
            stream.PreferMetadataForTitle = false;
            stream.Bitrate = GetInt(format, "abr");
            stream.SampleRate = GetInt(format, "asr");
            stream.Tracks = tracks;
            stream.DotNetStream = download;
            download.MediaStream = stream;
            return stream;
        }

        private static JsonElement GetInfo(string url)
        {
            return JsonSerializer.Deserialize<JsonElement>(YoutubeDl.Run("-J", "--flat-playlist", url));
        }

        /// <summary>
        /// The formats that carry audio in MediaFormat's quality order; of equal formats the one
        /// with the higher bitrate. A page without a format list is itself the one format.
        /// </summary>
        private static JsonElement ChooseFormat(JsonElement info)
        {
            JsonElement formats;
            IEnumerable<JsonElement> candidates = info.TryGetProperty("formats", out formats)
                ? formats.EnumerateArray() : new[] { info };
            List<JsonElement> audio = candidates
                .Where(format => GetString(format, "acodec") != "none" && GetString(format, "url") != null)
                .OrderByDescending(format => GetInt(format, "abr") ?? 0)
                .ToList();
            if (audio.Count == 0)
            {
                throw new UnsupportedFileFormatException("No format carries audio");
            }
            // MinElement keeps the first of equal formats, which the ordering made the best bitrate.
            return Util.MinElement(audio, Cast);
        }

        private static MediaFormat Cast(JsonElement format)
        {
            return (MediaFormat)(GetString(format, "acodec") ?? GetString(format, "container") ?? GetString(format, "ext"));
        }

        private static string GetString(JsonElement element, string name)
        {
            JsonElement value;
            return element.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        private static int? GetInt(JsonElement element, string name)
        {
            JsonElement value;
            if (element.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Number)
            {
                return (int)Math.Round(value.GetDouble());
            }
            return null;
        }
    }
}
