// Stand-in for the plug-in maker's licence server, which cannot be reached from here: it refuses every key.
namespace LicenseServer;

public class LicenseServerClient
{
    public Task<bool> IsKeyValidAsync(string serialNumber, string storeUrl) => Task.FromResult(false);
}
