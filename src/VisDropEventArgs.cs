/*
 * Routed event data that carries the file paths Visualization gathers from a drop.
 */
using System.Windows;

namespace Keppi
{
    public class VisDropEventArgs : RoutedEventArgs
    {
        public string[] FilePaths;

        public VisDropEventArgs(RoutedEvent routedEvent, string[] filePaths) : base(routedEvent)
        {
            FilePaths = filePaths;
        }
    }
}
