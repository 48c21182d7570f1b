using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Windows.Devices.Radios;

namespace WhiteboardBase
{
    /// <summary>A room device as it reports itself on /api/pod, with what the client keeps of it.</summary>
    public class PodInfo
    {
        public string Name { get; set; }

        /// <summary>The address the pod's control API answers on.</summary>
        public string ServerUrl { get; set; }

        /// <summary>The address the pod was found at, query included; it is probed again to refresh the pod.</summary>
        public string InternalUrl { get; set; }

        public bool IsFavorite { get; set; }

        /// <summary>Whether connecting needs this machine's Bluetooth radio near the pod.</summary>
        public bool BleProximityEnabled { get; set; }

        public bool CanStartInstantMeeting { get; set; }

        /// <summary>The client connected to the pod; null when none is.</summary>
        public PodUser UserJoined { get; set; }
    }

    public class PodUser
    {
        /// <summary>The machine id (UHWIDEngine.UID) of the client.</summary>
        public string UniqueId { get; set; }

        public string Name { get; set; }
    }

    public class PodApplication
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>A pointer event for the pod: a position (absolute, or a move for a relative one) and the button state.</summary>
    public class MouseArgs
    {
        public double X { get; set; }

        public double Y { get; set; }

        public bool IsDown { get; set; }

        public bool IsRight { get; set; }
    }

    public class MouseScrollArgs
    {
        public int X { get; set; }

        public int Y { get; set; }
    }

    /// <summary>Text typed on the pod, or with IsRawKey the decimal Windows virtual-key code of one key.</summary>
    public class KeyArgs
    {
        public string Input { get; set; }

        public bool IsRawKey { get; set; }

        public bool Alt { get; set; }

        public bool Ctrl { get; set; }

        public bool Shift { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PresentationState
    {
        Hide,
        PreloadSucceed,
        PreloadFailed,
        ShowSucceed
    }

    /// <summary>What the pod presents: its state and the document.</summary>
    public class PresentationQuery
    {
        public PresentationState State { get; set; }

        public DocumentInfo Document { get; set; }
    }

    /// <summary>A OneDrive document sent to the pod with the token it is read with, or a document the pod shows.</summary>
    public class DocumentInfo
    {
        public string DriveId { get; set; }

        public string Id { get; set; }

        public string AccessToken { get; set; }

        public string FileName { get; set; }

        public string Url { get; set; }
    }

    public class GoogleDriveItem
    {
        public string Id { get; set; }
    }

    /// <summary>The state of the pod that the client follows.</summary>
    public class PodState
    {
        public float Volume { get; set; }

        public bool VolumeMuted { get; set; }

        public bool MicrophoneMuted { get; set; }

        public string SessionState { get; set; }

        public PresentationQuery Presentation { get; set; }

        public PodUser UserJoined { get; set; }
    }

    /// <summary>The id of this machine: a hash of its name and network adapters.</summary>
    public static class UHWIDEngine
    {
        private static string uid;

        public static string UID
        {
            get
            {
                if (uid == null)
                {
                    var parts = new[] { Environment.MachineName }.Concat(NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(n => n.GetPhysicalAddress().ToString()).OrderBy(a => a));
                    using (var sha = SHA256.Create())
                    {
                        uid = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", parts))).Take(16).Select(b => b.ToString("x2")));
                    }
                }
                return uid;
            }
        }
    }

    public static class NetworkUtils
    {
        /// <summary>The IPv4 address of the first working network adapter; the loopback address when there is none.</summary>
        public static string GetLocalIp()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? IPAddress.Loopback).ToString();
        }
    }

    public class BluetoothAdvertisementService
    {
        public static BluetoothAdvertisementService Default { get; } = new BluetoothAdvertisementService();

        /// <summary>This machine's Bluetooth radio; null when it has none.</summary>
        public async Task<Radio> GetBluetoothHardwareAsync()
        {
            return (await Radio.GetRadiosAsync()).FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
        }
    }
}
