// Stand-in for SharpDX.Direct3D9 (a renderer), which the registry here does not serve. It holds
// only the members that Visualization and GPUChooser call, with the real signatures. Nothing is
// drawn: a locked vertex buffer is plain memory of the asked size, so Render's writes run.
using System;
using System.Collections.Generic;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
    public class Direct3D : IDisposable
    {
        public Direct3D()
        {
            // The adapter list is fixed to one adapter, number 0, with VendorId 0, whereas the
            // real Direct3D lists the adapters that the system has.
            Adapters = new List<AdapterInformation> { new AdapterInformation { Adapter = 0, Details = new AdapterDetails() } };
        }

        public IList<AdapterInformation> Adapters { get; private set; }

        public void Dispose()
        {
        }
    }

    public class AdapterInformation
    {
        public int Adapter { get; internal set; }
        public AdapterDetails Details { get; internal set; }
    }

    public class AdapterDetails
    {
        public int VendorId;
    }

    public struct PresentParameters
    {
        public int BackBufferWidth;
        public int BackBufferHeight;

        public PresentParameters(int backBufferWidth, int backBufferHeight)
        {
            BackBufferWidth = backBufferWidth;
            BackBufferHeight = backBufferHeight;
        }
    }

    public class Device : IDisposable
    {
        /// <summary>
        /// Creation here never fails and checks no argument, whereas in SharpDX a device creation
        /// that fails throws SharpDXException.
        /// </summary>
        public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr hFocusWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParametersRef)
        {
        }

        public VertexDeclaration VertexDeclaration { get; set; }

        public void Clear(ClearFlags clearFlags, RawColorBGRA color, float zdepth, int stencil)
        {
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void Present()
        {
        }

        public void SetStreamSource(int streamNumber, VertexBuffer streamDataRef, int offsetInBytes, int stride)
        {
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
        }

        public void Dispose()
        {
        }
    }

    public class VertexBuffer : IDisposable
    {
        private readonly int m_sizeInBytes;
        private DataStream m_locked;

        public VertexBuffer(Device device, int sizeInBytes, Usage usage, VertexFormat format, Pool pool)
        {
            m_sizeInBytes = sizeInBytes;
        }

        public DataStream Lock(int offsetToLock, int sizeToLock, LockFlags lockFlags)
        {
            m_locked = new DataStream(sizeToLock == 0 ? m_sizeInBytes - offsetToLock : sizeToLock, true, true);
            return m_locked;
        }

        public void Unlock()
        {
            // Whatever was written while the buffer was locked is dropped here, whereas a real
            // vertex buffer keeps it for drawing.
            m_locked.Dispose();
            m_locked = null;
        }

        public void Dispose()
        {
        }
    }

    public struct VertexElement
    {
        public static readonly VertexElement VertexDeclarationEnd = new VertexElement(255, 0, DeclarationType.Unused, 0, 0, 0);

        public short Stream;
        public short Offset;
        public DeclarationType Type;
        public DeclarationMethod Method;
        public DeclarationUsage Usage;
        public byte UsageIndex;

        public VertexElement(short stream, short offset, DeclarationType type, DeclarationMethod method, DeclarationUsage usage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            Type = type;
            Method = method;
            Usage = usage;
            UsageIndex = usageIndex;
        }
    }

    public class VertexDeclaration : IDisposable
    {
        public VertexDeclaration(Device device, VertexElement[] elements)
        {
        }

        public void Dispose()
        {
        }
    }

    public static class ResultCode
    {
        public static readonly ResultDescriptor DeviceLost = new ResultDescriptor(unchecked((int)0x88760868), "SharpDX.Direct3D9", "D3DERR_DEVICELOST", "DeviceLost", "The device has been lost.");
        public static readonly ResultDescriptor DeviceNotReset = new ResultDescriptor(unchecked((int)0x88760869), "SharpDX.Direct3D9", "D3DERR_DEVICENOTRESET", "DeviceNotReset", "The device has been lost but can be reset.");
    }

    public enum DeviceType
    {
        Hardware = 1
    }

    [Flags]
    public enum CreateFlags
    {
        FpuPreserve = 0x2,
        HardwareVertexProcessing = 0x40
    }

    [Flags]
    public enum Usage
    {
        WriteOnly = 0x8
    }

    [Flags]
    public enum VertexFormat
    {
        None = 0
    }

    public enum Pool
    {
        Managed = 1
    }

    public enum DeclarationType : byte
    {
        Float4 = 3,
        Color = 4,
        Unused = 17
    }

    public enum DeclarationMethod : byte
    {
        Default = 0
    }

    public enum DeclarationUsage : byte
    {
        PositionTransformed = 9,
        Color = 10
    }

    [Flags]
    public enum ClearFlags
    {
        Target = 0x1,
        ZBuffer = 0x2
    }

    [Flags]
    public enum LockFlags
    {
        None = 0
    }

    public enum PrimitiveType
    {
        LineStrip = 3
    }
}
