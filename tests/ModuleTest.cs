/*
 * Builds a real AuthModule for each test and acts as its logger, environment and feedback config.
 * Each instance resets the static state of the account manager, central and update clients before
 * creating the module. The module's http cover requests go through CoverHandler, which holds every
 * response until ServeCoversAsync opens a shared gate, so tests can first see placeholder images.
 * Dispose releases the module and the second client and then deletes the temporary folder. Test
 * parallelization is disabled for the whole assembly because these clients keep static state
 * across instances.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net;
using System.Net.Http.Headers;
using Ixtelin.AccountManager;
using Ixtelin.ActionService;
using Ixtelin.Updater;
using MelraZo.Auth.Abstractions.Models;
using MelraZo.Common.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraZo.Auth.Tests;

/// <summary>
/// Plays the host app: creates the real AuthModule over the stand-ins, each test from a clean state.
/// </summary>
public abstract class ModuleTest : IDisposable, ICortexLogger, ICortexEnvironment, ICortexFeedbackConfig
{
    protected const string LaunchPath = "/opt/host/Host";
    /// <summary>
    /// Both Warn overloads write here, and a concurrent queue accepts enqueues from any thread.
    /// </summary>
    protected readonly ConcurrentQueue<string> Warnings = new();
    protected readonly List<string> FeedbackFiles = [];
    protected readonly Dictionary<string, (byte[] Body, string ContentType)> Covers = [];
    /// <summary>
    /// Completed once by ServeCoversAsync and never reset within a test.
    /// RunContinuationsAsynchronously keeps waiting handlers from resuming inline on the thread
    /// that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _coversServed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A fresh temporary directory per test, returned as DataDirectory and used for cover files;
    /// Dispose deletes it recursively.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("auth-tests").FullName;
    protected readonly AccountManagerClient OtherApp;
    protected readonly AuthModule Module;

    protected ModuleTest()
    {
        // The resets must run before OtherApp and Module are created, so that both start from a
        // clean static state.
        AccountManagerClient.Reset();
        IxtelinCentralClient.Reset();
        UpdateClient.Reset();
        OtherApp = new AccountManagerClient("other", "app");
        Module = CreateModule();
    }

    protected AuthModule CreateModule() =>
        new(LaunchPath, this, this, new HttpClient(new CoverHandler(Covers, _coversServed.Task)), this);

    protected SystemTrayRoot Tray => IxtelinCentralClient.Trays[IxtelinApps.MelraZo];

    protected async Task<CortexUser> LoginAsync(IxtelinUser user)
    {
        AccountManagerClient.OfferedAccount = user;
        var result = await Module.LoginAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        // A finished login alone is not enough: this waits until the module has moved Language off
        // the system value.
        await WaitUntil(() => Module.Language != LanguageTags.system);
        return result;
    }

    protected static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 150 times at 20 ms, about three seconds, and stops early once the condition
        // holds.
        for (int i = 0; i < 150 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        // Re-checks the condition, so a timeout fails the test instead of returning quietly.
        Assert.True(condition());
    }

    /// <summary>Lets the http covers be served and waits until these items' placeholders are replaced.</summary>
    protected async Task ServeCoversAsync(params SystemTrayItem[] items)
    {
        // The current images are captured before the gate opens, so the change check compares
        // against the placeholders.
        var placeholders = items.Select(i => i.DisplayImage).ToArray();
        _coversServed.TrySetResult();
        await WaitUntil(() => items.Zip(placeholders).All(p => p.First.DisplayImage != p.Second));
    }

    /// <summary>A solid image of that colour, as a PNG file URI.</summary>
    protected string CoverFile(string name, Color color)
    {
        string path = Path.Combine(Folder, name);
        // Creates any subfolders in the name, for example "my icons/i.png".
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Png(color));
        // Returns a file URI; AbsoluteUri percent-encodes spaces in the path.
        return new Uri(path).AbsoluteUri;
    }

    protected static byte[] Png(Color color)
    {
        using var bitmap = new Bitmap(8, 8);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(color);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// The default point lies near the middle of a 99x55 tray image (99/2 is 49, 55/2 is 27 with
    /// integer division). Color.Empty is returned when the item has no image.
    /// </summary>
    protected static Color Pixel(SystemTrayItem item, int x = 49, int y = 27) =>
        item.DisplayImage?.GetPixel(x, y) ?? Color.Empty;

    public void Warn(Exception ex, string message) => Warnings.Enqueue(message);
    public void Warn(string message) => Warnings.Enqueue(message);
    public Version Version => new(1, 2, 3);
    public string DataDirectory => Folder;
    /// <summary>
    /// Returns the same FeedbackFiles list whatever name or required flag is passed.
    /// </summary>
    public CortexFeedbackGroup GetExpandedGroup(string name, bool required) => new() { Files = FeedbackFiles };

    public void Dispose()
    {
        // The module is disposed before its data directory is deleted.
        Module.Dispose();
        OtherApp.Dispose();
        Directory.Delete(Folder, true);
    }

    private class CoverHandler(Dictionary<string, (byte[] Body, string ContentType)> covers, Task served)
        : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request waits for the gate, whatever its path.
            await served;
            // A path that is not in the table is answered with 404.
            if (!covers.TryGetValue(request.RequestUri.AbsolutePath, out var cover))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            var content = new ByteArrayContent(cover.Body);
            if (cover.ContentType != null)
            {
                content.Headers.ContentType = new MediaTypeHeaderValue(cover.ContentType);
            }

            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        }
    }
}
