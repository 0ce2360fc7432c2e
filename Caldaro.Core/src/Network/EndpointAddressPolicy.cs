/*
 * Decides whether an endpoint URI may be used. HTTPS is allowed to any host except an unspecified
 * address, and plain HTTP only to localhost or to loopback or private-range IP literals.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Caldaro.Core.Network
{
    internal static class EndpointAddressPolicy
    {
        internal static bool Allows(Uri endpoint)
        {
            if (endpoint == null || !endpoint.IsAbsoluteUri)
            {
                return false;
            }
            IPAddress address;
            bool literal = IPAddress.TryParse(endpoint.Host.Trim('[', ']'), out address);
            if (literal && address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            if (literal && (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)))
            {
                return false;
            }
            if (endpoint.Scheme == Uri.UriSchemeHttps)
            {
                return true;
            }
            if (endpoint.Scheme != Uri.UriSchemeHttp)
            {
                return false;
            }
            if (string.Equals(endpoint.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // HTTP to any other host name is refused; only IP literals are range-checked below.
            if (!literal)
            {
                return false;
            }
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Matches fc00::/7: for fd12::, 0xfd & 0xfe gives 0xfc, so it passes.
                return (bytes[0] & 0xfe) == 0xfc;
            }
            return bytes[0] == 10 ||
                bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31 ||
                bytes[0] == 192 && bytes[1] == 168;
        }
    }
}
