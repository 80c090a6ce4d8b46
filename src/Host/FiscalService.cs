namespace Braverio.PosHost.Host;

// No fiscal device is driven by this host: Program only creates this and hands it to HostApi,
// and nothing else is asked of it.
public sealed class FiscalService : IDisposable
{
    public void Dispose() { }
}
