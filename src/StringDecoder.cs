/*
 * Turns a buffer's bytes into a string using the encoding FileEncoding detects, or UTF-8 when
 * detection gives none.
 */
using System.IO;
using Keppi.SimpleHelpers;
using System.Text;

namespace Keppi
{
    class StringDecoder
    {
        public static string Decode(MemoryStream buffer)
        {
            var encoding = new FileEncoding();
            encoding.Detect(buffer);
            var encoder = encoding.Complete() ?? Encoding.UTF8;
            return encoder.GetString(buffer.ToArray());
        }
    }
}
