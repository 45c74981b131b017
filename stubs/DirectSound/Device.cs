// Stand-in for the playback side of Managed DirectX (Microsoft.DirectX.DirectSound): the output
// device list and the output device. It lists one sound card, preceded by the primary driver
// entry whose GUID is Guid.Empty, as DirectSound does.
using System;
using System.Collections;

namespace Microsoft.DirectX.DirectSound
{
    public struct DeviceInformation
    {
        public Guid DriverGuid { get; set; }
        public string Description { get; set; }
    }

    public enum CooperativeLevel
    {
        Priority = 2
    }

    /// <summary>
    /// The output devices: the primary driver, then the one stand-in card.
    /// </summary>
    public class DevicesCollection : IEnumerable
    {
        internal static readonly Guid OutputGuid = new Guid("5b2e7c0a-3f41-4d8e-9a65-1c0f7e2d4b81");

        private DeviceInformation[] varDevices = new DeviceInformation[]
        {
            new DeviceInformation { DriverGuid = Guid.Empty, Description = "Primary Sound Driver" },
            new DeviceInformation { DriverGuid = OutputGuid, Description = "Stand-in Speakers" }
        };

        public int Count
        {
            get { return varDevices.Length; }
        }

        public IEnumerator GetEnumerator()
        {
            return varDevices.GetEnumerator();
        }
    }

    /// <summary>
    /// Opens the primary driver (Guid.Empty) or the listed card; any other GUID throws.
    /// </summary>
    public class Device : IDisposable
    {
        public Device(Guid driverGuid)
        {
            if (driverGuid != Guid.Empty && driverGuid != DevicesCollection.OutputGuid)
                throw new ArgumentException("No sound device with this GUID.", "driverGuid");
        }

        public void SetCooperativeLevel(IntPtr owner, CooperativeLevel level)
        {
        }

        public void Dispose()
        {
        }
    }
}
