// Stand-in for Ixtelin.Updater, the outside update service, which can't be had here.
// Only what AuthModule calls, plus the service side (static) that the example and the tests use to
// act as the service. The service is one per machine: its state is shared by every client.
namespace Ixtelin.Updater;

public class ProductDetails(string name)
{
    public string Name { get; } = name;
    public Version CurrentVersion { get; set; }
    public string StorageLocation { get; set; }
    public string IconPath { get; set; }
}

public record UpdateItem(string Product, Version Version);

public class PrepareForUpdateEventArgs : EventArgs
{
    public string ReloadExe { get; set; }
}

public class UpdateClient : IDisposable
{
    private static readonly List<UpdateClient> Clients = [];
    private bool _disposed;

    /// <summary>Service side: the products registered, by name.</summary>
    public static readonly Dictionary<string, ProductDetails> Products = [];
    /// <summary>Service side: the endpoint set for each product.</summary>
    public static readonly Dictionary<string, string> Endpoints = [];
    /// <summary>Service side: the modules added for each product, with their versions.</summary>
    public static readonly Dictionary<string, Version> Modules = [];
    /// <summary>Service side: the updates offered and not yet installed.</summary>
    public static readonly List<UpdateItem> OfferedUpdates = [];
    /// <summary>Service side: how many checks were asked for.</summary>
    public static int ChecksRequested { get; private set; }
    /// <summary>Service side: what the last install relaunches.</summary>
    public static string ReloadExe { get; private set; }

    public event EventHandler<PrepareForUpdateEventArgs> PrepareForUpdate;

    public UpdateClient()
    {
        lock (Clients)
        {
            Clients.Add(this);
        }
    }

    public void RegisterForUpdates(ProductDetails product)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (Products)
        {
            Products[product.Name] = product;
        }
    }

    public void SetEndpoint(string product, string endpoint, string customUrl)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (Endpoints)
        {
            Endpoints[product] = endpoint;
        }
    }

    public void AddModule(string product, string module, Version version)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (Modules)
        {
            Modules[product + "/" + module] = version;
        }
    }

    public IEnumerable<UpdateItem> GetUpdates()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (OfferedUpdates)
        {
            return OfferedUpdates.ToArray();
        }
    }

    public void CheckForUpdates()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ChecksRequested++;
    }

    /// <summary>
    /// Service side: the offered updates are installed; each client prepares and names the program
    /// to relaunch.
    /// </summary>
    public static void InstallUpdates()
    {
        UpdateClient[] clients;
        lock (Clients)
        {
            clients = Clients.ToArray();
        }

        foreach (var client in clients)
        {
            var args = new PrepareForUpdateEventArgs();
            client.PrepareForUpdate?.Invoke(client, args);
            ReloadExe = args.ReloadExe;
        }

        OfferedUpdates.Clear();
    }

    /// <summary>Service side: back to a service that knows nothing.</summary>
    public static void Reset()
    {
        Products.Clear();
        Endpoints.Clear();
        Modules.Clear();
        OfferedUpdates.Clear();
        ChecksRequested = 0;
        ReloadExe = null;
    }

    public void Dispose()
    {
        _disposed = true;
        lock (Clients)
        {
            Clients.Remove(this);
        }
    }
}
