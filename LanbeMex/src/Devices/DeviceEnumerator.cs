using System.Net.NetworkInformation;
using System.Net.Sockets;
using LanbeMex.Models;

namespace LanbeMex.Devices;

/// <summary>
/// Provides device enumeration for MIDI outputs and network interfaces.
/// </summary>
public static class DeviceEnumerator {
	/// <summary>
	/// Get all available MIDI output devices.
	/// </summary>
	public static List<MidiDeviceInfo> GetMidiOutputDevices() {
		var devices = new List<MidiDeviceInfo>();

		// Indices here are the same zero-based indices that MidiInterop.Open expects. They are
		// stored as strings in DeviceId.
		int count = MidiInterop.GetDeviceCount();
		for (int i = 0; i < count; i++) {
			string name = MidiInterop.GetDeviceName(i);
			devices.Add(new MidiDeviceInfo {
				DeviceId = i.ToString(),
				DeviceName = name,
				IsAvailable = true
			});
		}

		return devices;
	}

	/// <summary>
	/// Get all active network interfaces with IPv4 addresses.
	/// </summary>
	public static List<NetworkInterfaceInfo> GetNetworkInterfaces() {
		var interfaces = new List<NetworkInterfaceInfo>();

		foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
			// Only the loopback type is skipped. Interfaces that are down are still listed, with
			// IsUp false.
			if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				continue;

			var properties = ni.GetIPProperties();

			// Only IPv4 addresses are listed. An interface with several addresses gives one entry
			// per address.
			foreach (var addr in properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)) {
				interfaces.Add(new NetworkInterfaceInfo {
					InterfaceId = ni.Id,
					InterfaceName = ni.Name,
					IPAddress = addr.Address.ToString(),
					SubnetMask = addr.IPv4Mask?.ToString() ?? "255.255.255.0",
					IsUp = ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
				});
			}
		}

		return interfaces;
	}
}
