/*
 * Resolves a host name through DNS and returns the first IPv4 address among the results; a blank
 * name is rejected and a host with no IPv4 address is an error.
 */
using System.Net;
using System.Net.Sockets;
using ValroTor.Application;

namespace ValroTor.Infrastructure;

internal sealed class DnsServerAddressResolver : IServerAddressResolver
{
    public async Task<IPAddress> ResolveIpv4AddressAsync(
        string hostName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new ArgumentException("Sunucu adı boş olamaz.", nameof(hostName));
        }

        // Candidates are taken in the order the resolver returned them, and IPv6 entries are
        // skipped.
        IPAddress? address = (await Dns.GetHostAddressesAsync(hostName, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
        return address ?? throw new InvalidOperationException($"{hostName} için IPv4 adresi bulunamadı.");
    }
}
