/*
 * Holds one public MediaStream reference to pass along with an event.
 */
namespace Keppi
{
    public class UpdateStreamBufferFillEventArgs
    {
        public MediaStream Stream;
    }
}
