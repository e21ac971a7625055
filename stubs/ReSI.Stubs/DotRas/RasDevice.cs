// Stand-in for DotRas (the .NET wrapper of Windows RAS, rasapi32), which no registry serves here.
// The machine's RAS devices: one VPN device, the L2TP miniport Windows installs. Only the members
// ReSI calls.

using System.Collections.ObjectModel;

namespace DotRas
{
    /// <summary>
    /// A RAS device.
    /// </summary>
    public class RasDevice
    {
        private static readonly ReadOnlyCollection<RasDevice> Devices = new ReadOnlyCollection<RasDevice>(new[]
        {
            new RasDevice("WAN Miniport (L2TP)", RasDeviceType.Vpn)
        });

        private RasDevice(string name, RasDeviceType deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        /// <summary>
        /// The name of the device.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The kind of device.
        /// </summary>
        public RasDeviceType DeviceType { get; private set; }

        /// <summary>
        /// The RAS devices of the machine.
        /// </summary>
        public static ReadOnlyCollection<RasDevice> GetDevices()
        {
            return Devices;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The kinds of RAS device.
    /// </summary>
    public enum RasDeviceType
    {
        Vpn
    }
}
