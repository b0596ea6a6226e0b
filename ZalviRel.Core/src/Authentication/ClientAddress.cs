using System;
using System.Net;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// How a network address groups its clients for the access-code failure limit, so a code cannot
/// be worked through by rotating addresses within one allocation.
/// </summary>
public static class ClientAddress
{
    /// <summary>
    /// The key a single address is limited under: an IPv6 address cut to its 64-bit prefix,
    /// which is how ISPs hand those addresses out, and any other address (IPv4, or IPv4 mapped
    /// to IPv6) as written. <c>unknown</c> for an address the connection did not expose.
    /// </summary>
    public static string PartitionKey(IPAddress? address)
    {
        if (address is null) return "unknown";

        // Mapped IPv4 addresses stay whole, so they are limited per address like plain IPv4.
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            && !address.IsIPv4MappedToIPv6)
        {
            var bytes = address.GetAddressBytes();
            // Zeroing the last eight bytes keeps the /64 prefix; 2001:db8:1:2:aaaa:: and
            // 2001:db8:1:2:bbbb:: share one key.
            Array.Clear(bytes, 8, 8);
            return new IPAddress(bytes).ToString();
        }

        return address.ToString();
    }
}
