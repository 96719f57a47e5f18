// Stand-in for SharpDX.Direct3D9 (not served here): only the adapter enumeration PlatformControl
// calls. It hands enumeration on to DXGI (Vortice.DXGI): one AdapterInformation per display output
// of each adapter, as Direct3D 9 lists one adapter per monitor. Where DXGI is missing (not Windows)
// the list is empty.
using Vortice.DXGI;

namespace SharpDX.Direct3D9
{
    public class Direct3D : IDisposable
    {
        public List<AdapterInformation> Adapters { get; } = new List<AdapterInformation>();

        public Direct3D()
        {
            try
            {
                using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1 adapter).Success; a++)
                {
                    using (adapter)
                    {
                        AdapterDescription1 desc = adapter.Description1;
                        // Made from the chip's ids, so the outputs of one adapter share it.
                        var id = new Guid((int)desc.VendorId, (short)desc.DeviceId, (short)(desc.DeviceId >> 16),
                            BitConverter.GetBytes(((long)desc.SubsystemId << 32) | desc.Revision));
                        for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput output).Success; o++)
                        {
                            using (output)
                            {
                                Adapters.Add(new AdapterInformation(Adapters.Count,
                                    new AdapterDetails(desc.Description, output.Description.DeviceName, id)));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // No DXGI on this system
            }
        }

        public void Dispose()
        {
        }
    }

    public class AdapterInformation
    {
        public int Adapter { get; }
        public AdapterDetails Details { get; }

        internal AdapterInformation(int adapter, AdapterDetails details)
        {
            Adapter = adapter;
            Details = details;
        }
    }

    public class AdapterDetails
    {
        public string Description { get; }
        /// <summary>The output's device name, e.g. \\.\DISPLAY1.</summary>
        public string DeviceName { get; }
        public Guid DeviceIdentifier { get; }

        internal AdapterDetails(string description, string deviceName, Guid deviceIdentifier)
        {
            Description = description;
            DeviceName = deviceName;
            DeviceIdentifier = deviceIdentifier;
        }
    }
}
