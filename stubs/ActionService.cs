// Stand-in for Ixtelin.ActionService, the outside tray host program ("central"), which can't be had here.
// Only what AuthModule calls, plus the service side (static) that the example and the tests use to
// act as the central. The central is one per machine: its state is shared by every client.
using System.Drawing;

namespace Ixtelin.ActionService;

public enum IxtelinApps
{
    MelraZo,
    GameBooster3
}

public enum IxtelinCentralPages
{
    Profile,
    PasswordManager,
    UpdateSettings
}

public class AppExitEventArgs(IxtelinApps application) : EventArgs
{
    public IxtelinApps Application { get; } = application;
}

public class FeedbackData
{
    public enum FeedbackCategory
    {
        Other,
        Crash
    }

    public FeedbackCategory Category { get; set; }
    public string SupplementalData { get; set; }
    public bool IncludeLogs { get; set; }
    public List<string> SupplementalFiles { get; set; } = [];
}

public class SystemTrayRoot(IxtelinApps application)
{
    private readonly List<SystemTrayItem> _items = [];

    public IxtelinApps Application { get; } = application;
    public string LaunchPath { get; set; }
    public string LaunchArguments { get; set; }

    public IReadOnlyList<SystemTrayItem> Items
    {
        get
        {
            lock (_items)
            {
                return _items.ToArray();
            }
        }
    }

    public void AddItem(SystemTrayItem item)
    {
        lock (_items)
        {
            _items.Add(item);
        }
    }

    public void RemoveItem(Guid id)
    {
        lock (_items)
        {
            _items.RemoveAll(i => i.Id == id);
        }
    }
}

public class SystemTrayItem(string text, string toolTip)
{
    public enum SpecialType
    {
        None,
        Favorite
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string Text { get; set; } = text;
    public bool Checked { get; set; }
    public bool IsCheckable { get; set; }
    public SpecialType Type { get; set; }
    public Bitmap DisplayImage { get; set; }

    public event EventHandler Clicked;

    /// <summary>Service side: the user clicks the item in the tray.</summary>
    public void Click() => Clicked?.Invoke(this, EventArgs.Empty);
}

public class IxtelinCentralClient : IDisposable
{
    private static readonly List<IxtelinCentralClient> Clients = [];

    /// <summary>Service side: the tray each app has set.</summary>
    public static readonly Dictionary<IxtelinApps, SystemTrayRoot> Trays = [];
    /// <summary>Service side: the central's pages shown, in order.</summary>
    public static readonly List<IxtelinCentralPages> ShownPages = [];
    /// <summary>Service side: the apps whose feedback page was shown, in order.</summary>
    public static readonly List<IxtelinApps> ShownFeedbackPages = [];
    /// <summary>Service side: the feedback template each app has set.</summary>
    public static readonly Dictionary<IxtelinApps, FeedbackData> FeedbackTemplates = [];

    public event EventHandler<AppExitEventArgs> ExitApp;

    public IxtelinCentralClient()
    {
        lock (Clients)
        {
            Clients.Add(this);
        }
    }

    public void SetSystemTray(SystemTrayRoot tray)
    {
        lock (Trays)
        {
            Trays[tray.Application] = tray;
        }
    }

    public void ShowPage(IxtelinCentralPages page)
    {
        lock (ShownPages)
        {
            ShownPages.Add(page);
        }
    }

    public void SetFeedbackTemplate(IxtelinApps app, FeedbackData data)
    {
        lock (FeedbackTemplates)
        {
            FeedbackTemplates[app] = data;
        }
    }

    public void ShowFeedbackPage(IxtelinApps app)
    {
        lock (ShownFeedbackPages)
        {
            ShownFeedbackPages.Add(app);
        }
    }

    /// <summary>Service side: the user asks that app to exit from the tray.</summary>
    public static void RequestExit(IxtelinApps app)
    {
        IxtelinCentralClient[] clients;
        lock (Clients)
        {
            clients = Clients.ToArray();
        }

        foreach (var client in clients)
        {
            client.ExitApp?.Invoke(client, new AppExitEventArgs(app));
        }
    }

    /// <summary>Service side: back to a central that holds nothing.</summary>
    public static void Reset()
    {
        Trays.Clear();
        ShownPages.Clear();
        ShownFeedbackPages.Clear();
        FeedbackTemplates.Clear();
    }

    public void Dispose()
    {
        lock (Clients)
        {
            Clients.Remove(this);
        }
    }
}
