using SharpDX.Direct3D9;

namespace Keppi
{
    public class GPUChooser
    {
        private const int INTEL_VENDOR_ID = 0x8086;

        /// <summary>
        /// Where there are several adapters, the first one not made by Intel is taken, as an
        /// integrated Intel GPU is usually the weaker one. Otherwise the default adapter 0 is used.
        /// </summary>
        public int Choose(Direct3D direct3D)
        {
            if (direct3D.Adapters.Count > 1)
            {
                foreach (AdapterInformation adapter in direct3D.Adapters)
                {
                    if (adapter.Details.VendorId != INTEL_VENDOR_ID)
                    {
                        return adapter.Adapter;
                    }
                }
            }
            return 0;
        }
    }
}
