// The host app's part: creates AuthModule, logs in and fills the tray through the stand-ins in stubs/.
// Usage: dotnet run --project example -- cover.png
using Ixtelin.AccountManager;
using Ixtelin.ActionService;
using MelraZo.Auth;
using MelraZo.Auth.Abstractions.Models;
using MelraZo.Common.Abstractions;

// Made absolute because the first game's Cover turns it into a file URI below, and new Uri rejects
// a relative path.
string coverPath = Path.GetFullPath(args.Length > 0 ? args[0] : "cover.png");
string iconPath = Path.Combine(AppContext.BaseDirectory, "icon.png");
// Writes a small blank bitmap so that the second game's Icon URI and the feedback group point at a
// file that exists.
using (var icon = new System.Drawing.Bitmap(16, 16))
{
    icon.Save(iconPath);
}

// Service-side setup must come before login: StartLogin signs in the offered account, and the
// profile and wallet are already there to be read.
AccountManagerClient.OfferedAccount = new IxtelinUser { Id = "42", Token = "t", LoginId = "ada@example.org" };
AccountManagerClient.UpdateProfile(new UserProfile { IxtelinId = "Ada", AvatarUrl = "https://example.org/a.png" });
AccountManagerClient.Wallet = new IxtelinWallet { GoldBalance = 120, SilverBalance = 3.5 };

using var httpClient = new HttpClient();
using var module = new AuthModule(Environment.ProcessPath, new HostEnvironment(), new HostFeedbackConfig(iconPath),
    httpClient, new ConsoleLogger());

// Returns at once here because an account is offered. With none offered it would wait the full 10
// seconds and throw TimeoutException.
var user = await module.LoginAsync(TimeSpan.FromSeconds(10), CancellationToken.None);
await Task.Delay(200); // language and theme follow the account manager in the background
var balances = await module.GetUserBalancesAsync();
// Profile is null for a guest, hence the null-conditional.
Console.WriteLine($"User: {user.Account} ({user.Id}), profile: {module.Profile?.NickName}");
Console.WriteLine($"Language: {module.Language}, theme: {module.Theme}");
Console.WriteLine($"Balances: gold {balances.Gold}, silver {balances.Silver}");

// Attached before the tray is filled and clicked, so the launch request is printed.
module.SystrayLaunchGame += (_, e) => Console.WriteLine($"SystrayLaunchGame: {e.Id}");
await module.SetSystrayBoosterTextAsync("Boosting", true);
await module.SetSystrayGamesAsync(
[
    new SystrayGame { Id = "g1", Name = "First game", Cover = new Uri(coverPath).AbsoluteUri },
    new SystrayGame { Id = "g2", Name = "Second game", Background = "#2060c0", Icon = new Uri(iconPath).AbsoluteUri }
]);

// The indexer throws KeyNotFoundException if no tray was set for this app.
var tray = IxtelinCentralClient.Trays[IxtelinApps.MelraZo];
Console.WriteLine($"Tray launches {tray.LaunchPath}");
foreach (var item in tray.Items)
{
    // Items may have no image, so they print "no image" instead.
    var size = item.DisplayImage?.Size.ToString() ?? "no image";
    Console.WriteLine($"  {item.Text}: checked {item.Checked}, image {size}");
}

tray.Items[1].Click();
// Gives work started by the click time to run before the top-level code ends and the using
// declarations dispose the module and client.
await Task.Delay(200);

class ConsoleLogger : ICortexLogger
{
    public void Warn(Exception ex, string message) => Console.WriteLine($"warn: {message} {ex.Message}");
    public void Warn(string message) => Console.WriteLine($"warn: {message}");
}

class HostEnvironment : ICortexEnvironment
{
    public Version Version => new(1, 0, 0);
    public string DataDirectory => Path.GetTempPath();
}

/// <summary>
/// Every group name yields the same single file, so feedback attaches the icon file.
/// </summary>
class HostFeedbackConfig(string file) : ICortexFeedbackConfig
{
    public CortexFeedbackGroup GetExpandedGroup(string name, bool required) => new() { Files = [file] };
}
