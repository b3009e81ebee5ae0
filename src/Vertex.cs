using System.Runtime.InteropServices;
using SharpDX;

namespace Keppi
{
    /// <summary>
    /// 20 bytes: a transformed position of four floats, then a colour, as Visualization's vertex
    /// declaration lays them out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vertex
    {
        public Vector4 Position;
        public ColorBGRA Color;
    }
}
