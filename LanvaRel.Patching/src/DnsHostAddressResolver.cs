/*
 * Resolves a host name to its IP addresses through the system DNS lookup, with cancellation.
 */
using System.Net;

namespace LanvaRel.Patching;

public sealed class DnsHostAddressResolver : IHostAddressResolver
{
    public Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancellationToken)
        => Dns.GetHostAddressesAsync(host, cancellationToken);
}
