// Stand-in for WinRT's Windows.Devices.Radios (its contracts package is not served for net48):
// the radio list is empty here, so no Bluetooth radio is ever found.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Devices.Radios
{
    public enum RadioState
    {
        Unknown,
        On,
        Off,
        Disabled
    }

    public enum RadioKind
    {
        Other,
        WiFi,
        MobileBroadband,
        Bluetooth,
        FM
    }

    public class Radio
    {
        public RadioKind Kind { get; private set; }

        public RadioState State { get; private set; }

        public static Task<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return Task.FromResult<IReadOnlyList<Radio>>(new Radio[0]);
        }
    }
}
