using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace HikariDenwaPbx;

public static class NicAddressResolver
{
    /// <summary>
    /// Returns the list of usable network interface names for the NIC selector.
    /// Excludes loopback. Sorted by name.
    /// </summary>
    public static IReadOnlyList<string> GetSelectableNicNames() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.Name)
            // Filter out adapters whose names end in "-0000".
            .Where(name => !name.EndsWith("-0000", StringComparison.Ordinal))
            .OrderBy(name => name)
            .ToList();

    /// <summary>
    /// Returns the first IPv4 address on the named NIC, or null if not found / no IPv4.
    /// </summary>
    public static IPAddress? ResolveIPv4Address(string nicName)
    {
        // The adapter is matched by exact, case-sensitive name, and the first match wins if names
        // repeat.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name == nicName);

        if (nic is null) return null;

        // Returns null when the adapter has only IPv6 addresses. Otherwise it returns the first
        // IPv4 address in unicast order.
        return nic.GetIPProperties()
            .UnicastAddresses
            .Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
    }
}
