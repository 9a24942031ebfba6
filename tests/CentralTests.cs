/*
 * xUnit tests for how the module uses the tray host and the updater through their service side.
 * They cover feedback and crash templates, page requests, exit requests, update registration and
 * relaunch, and that Dispose releases every client.
 */
using Ixtelin.ActionService;
using Ixtelin.Updater;
using Xunit;

namespace MelraZo.Auth.Tests;

public class CentralTests : ModuleTest
{
    [Fact]
    public async Task FeedbackAndCrashSendATemplateWithTheExistingFilesAndShowTheFeedbackPage()
    {
        string log = Path.Combine(Folder, "app.log");
        File.WriteAllText(log, "log");
        // One file exists and one does not; only the existing file must reach SupplementalFiles.
        FeedbackFiles.AddRange([log, Path.Combine(Folder, "missing.log")]);

        await Module.OpenFeedbackWindowAsync();
        var template = IxtelinCentralClient.FeedbackTemplates[IxtelinApps.MelraZo];
        // Per the assertions, the supplemental data is the 1.2.3 version that the module also
        // registers for updates, and logs are included.
        Assert.Equal((FeedbackData.FeedbackCategory.Other, "1.2.3", true),
            (template.Category, template.SupplementalData, template.IncludeLogs));
        Assert.Equal([log], template.SupplementalFiles);

        await Module.OpenCrashWindowAsync();
        Assert.Equal(FeedbackData.FeedbackCategory.Crash, IxtelinCentralClient.FeedbackTemplates[IxtelinApps.MelraZo].Category);
        // Both calls show the feedback page, so MelraZo is recorded twice.
        Assert.Equal([IxtelinApps.MelraZo, IxtelinApps.MelraZo], IxtelinCentralClient.ShownFeedbackPages);
    }

    [Fact]
    public async Task ProfilePasswordAndUpdatePagesAreShown()
    {
        await Module.OpenProfileWindowAsync();
        await Module.OpenPasswordWindowAsync();
        await Module.OpenUpdateWindowAsync();

        Assert.Equal([IxtelinCentralPages.Profile, IxtelinCentralPages.PasswordManager, IxtelinCentralPages.UpdateSettings],
            IxtelinCentralClient.ShownPages);
    }

    [Fact]
    public void ExitForEitherAppRaisesSystrayExitApp()
    {
        int exits = 0;
        Module.SystrayExitApp += (_, _) => exits++;

        IxtelinCentralClient.RequestExit(IxtelinApps.MelraZo);
        // An exit request for either app raises SystrayExitApp, giving 2.
        IxtelinCentralClient.RequestExit(IxtelinApps.GameBooster3);

        Assert.Equal(2, exits);
    }

    [Fact]
    public async Task RegistersForUpdatesChecksOnlyWhenNoneIsKnownAndRelaunchesTheLaunchPath()
    {
        // The update check runs in the background after construction, so the test waits for it.
        await WaitUntil(() => UpdateClient.ChecksRequested == 1);
        var product = UpdateClient.Products["GameBooster3"];
        Assert.Equal((new Version(1, 2, 3), Folder), (product.CurrentVersion, product.StorageLocation));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "AppIcon.ico"), product.IconPath);
        Assert.Equal("prod", UpdateClient.Endpoints["GameBooster3"]);
        // The module's PrepareForUpdate handler must name LaunchPath as the program to relaunch.
        UpdateClient.InstallUpdates();
        Assert.Equal(LaunchPath, UpdateClient.ReloadExe);

        UpdateClient.Reset();
        // With an update already offered, a new module adds its module but must not request a
        // check. The delay gives a late check time to appear.
        UpdateClient.OfferedUpdates.Add(new UpdateItem("GameBooster3", new Version(2, 0)));
        using var second = CreateModule();
        await WaitUntil(() => UpdateClient.Modules.Count == 1);
        await Task.Delay(100);
        Assert.Equal(0, UpdateClient.ChecksRequested);
    }

    [Fact]
    public async Task DisposeReleasesTheClientsAndLogsNoRegistrationError()
    {
        await LoginAsync(new Ixtelin.AccountManager.IxtelinUser { Id = "1" });
        int events = 0;
        Module.SystrayExitApp += (_, _) => events++;
        Module.LanguageChanged += (_, _) => events++;
        // A module disposed right after creation must leave no warning, which is checked at the
        // end.
        CreateModule().Dispose();
        Module.Dispose();

        IxtelinCentralClient.RequestExit(IxtelinApps.MelraZo);
        OtherApp.SetUILanguage(Ixtelin.AccountManager.Languages.German);
        UpdateClient.InstallUpdates();
        await Task.Delay(200);

        Assert.Equal(0, events);
        // Stays null because no client is left to set ReloadExe during the install.
        Assert.Null(UpdateClient.ReloadExe);
        Assert.Empty(Warnings);
    }
}
