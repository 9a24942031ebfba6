/*
 * xUnit tests that drive the module through the account manager's service side and through
 * OtherApp, another AccountManagerClient that shares the machine-wide state. They check that
 * sign-in sets the user and profile and follows language and theme, and that repeated or failed
 * sign-ins raise no duplicate events. They also cover guest sign-in, logout, wallet balances with
 * error wrapping, and the mapping between language tags and the account manager's languages.
 */
using Ixtelin.AccountManager;
using MelraZo.Auth.Abstractions.Exceptions;
using MelraZo.Auth.Abstractions.Models;
using Xunit;

namespace MelraZo.Auth.Tests;

public class AccountTests : ModuleTest
{
    /// <summary>
    /// LoginId becomes CortexUser.Account, so Ada's Account is "ada".
    /// </summary>
    private static readonly IxtelinUser Ada = new() { Id = "1", Token = "t1", LoginId = "ada" };
    private static readonly IxtelinUser Bob = new() { Id = "2", Token = "t2", LoginId = "bob" };

    [Fact]
    public async Task LoginSetsUserAndProfileAndFollowsLanguageAndTheme()
    {
        var users = new List<CortexUser>();
        var profiles = new List<CortexUserProfile>();
        var themes = new List<ThemeNames>();
        Module.UserChanged += (_, e) => users.Add(e.User);
        Module.ProfileChanged += (_, e) => profiles.Add(e.Profile);
        Module.ThemeChanged += (_, e) => themes.Add(e.Theme);
        // Profile, language and theme are set before login, so the test checks that sign-in reads
        // the current state rather than waiting for a change.
        AccountManagerClient.UpdateProfile(new UserProfile { IxtelinId = "Ada", AvatarUrl = "https://a/ada.png" });
        OtherApp.SetUILanguage(Languages.French);
        OtherApp.SetUITheme(UiTheme.Light);

        var user = await LoginAsync(Ada);

        Assert.Equal(("1", "t1", "ada", false), (user.Id, user.Token, user.Account, user.IsGuest));
        Assert.Same(user, Module.User);
        Assert.Same(user, Assert.Single(users));
        Assert.Equal(("Ada", "https://a/ada.png"), (Module.Profile.NickName, Module.Profile.AvatarUrl));
        Assert.Same(Module.Profile, Assert.Single(profiles));
        // Language is read right after login, but the theme is awaited, because the theme change
        // arrives in the background.
        Assert.Equal(LanguageTags.fr, Module.Language);
        await WaitUntil(() => themes.Count == 1);
        // The account manager starts at Dark, so switching to Light produces exactly one
        // ThemeChanged.
        Assert.Equal(ThemeNames.Light, Module.Theme);
    }

    [Fact]
    public async Task LoginFollowsTheAccountOnceHoweverOftenItRuns()
    {
        await LoginAsync(Ada);
        // A second login on the same module must not add a second set of handlers to the account
        // manager.
        await Module.LoginAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        // Lets background work from the second login settle before the recording handlers are
        // attached.
        await Task.Delay(100);
        var events = new List<string>();
        Module.UserChanged += (_, e) => events.Add("user " + e.User.Id);
        Module.ProfileChanged += (_, e) => events.Add("profile " + e.Profile.NickName);
        Module.LanguageChanged += (_, e) => events.Add("language " + e.Language);
        Module.ThemeChanged += (_, e) => events.Add("theme " + e.Theme);

        // Migrated counts as a sign-in, so Bob becomes the user. The Failed result for Ada that
        // follows changes nothing.
        AccountManagerClient.SignIn(Bob, LoginResult.Migrated);
        AccountManagerClient.SignIn(Ada, LoginResult.Failed);
        AccountManagerClient.UpdateProfile(new UserProfile { IxtelinId = "Bob" });
        OtherApp.SetUILanguage(Languages.Japanese);
        OtherApp.SetUITheme(UiTheme.Light);
        // Setting Light twice must yield one theme event, so the expected list holds a single
        // entry per change.
        OtherApp.SetUITheme(UiTheme.Light);

        // Each change appears exactly once, in order, which also proves the two logins did not
        // subscribe twice.
        Assert.Equal(["user 2", "profile Bob", "language ja", "theme Light"], events);
        Assert.Equal("2", Module.User.Id);
    }

    [Fact]
    public async Task LoginReusesTheSignedInUserAndRaisesNoEventForAnUnchangedTheme()
    {
        // Ada is signed in before the module logs in, and the helper is given no account. The
        // result can therefore only come from the existing sign-in.
        AccountManagerClient.SignIn(Ada, LoginResult.Success);
        var themes = new List<ThemeNames>();
        Module.ThemeChanged += (_, e) => themes.Add(e.Theme);

        var user = await LoginAsync(null);
        await Task.Delay(100);

        Assert.Equal("1", user.Id);
        // The theme stays at its Dark default, so no ThemeChanged is expected.
        Assert.Empty(themes);
    }

    [Fact]
    public async Task LoginIgnoresFailedResultsAndEndsOnTimeoutOrCancellation()
    {
        // Started with nobody signed in, so the task stays pending until a successful result
        // arrives.
        var login = Module.LoginAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        await Task.Delay(200);
        AccountManagerClient.SignIn(Bob, LoginResult.Failed);
        await Task.Delay(50);
        Assert.False(login.IsCompleted);
        // Migrated completes the pending login, while the Failed result before it was ignored.
        AccountManagerClient.SignIn(Ada, LoginResult.Migrated);
        Assert.Equal("1", (await login).Id);

        // Reset clears the offered and current account, so the next two logins can only end by
        // their 100 ms timeout or by cancellation. ThrowsAnyAsync also accepts
        // TaskCanceledException.
        AccountManagerClient.Reset();
        await Assert.ThrowsAsync<TimeoutException>(
            () => Module.LoginAsync(TimeSpan.FromMilliseconds(100), CancellationToken.None));
        using var cts = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Module.LoginAsync(TimeSpan.FromSeconds(5), cts.Token));
    }

    [Fact]
    public async Task GuestGetsNoProfile()
    {
        // A profile exists on the service, yet a guest must get none and no ProfileChanged.
        AccountManagerClient.UpdateProfile(new UserProfile { IxtelinId = "Someone" });
        bool raised = false;
        Module.ProfileChanged += (_, _) => raised = true;

        var user = await LoginAsync(new IxtelinUser { Id = "g", IsGuest = true });

        Assert.True(user.IsGuest);
        Assert.Null(Module.Profile);
        Assert.False(raised);
    }

    [Fact]
    public async Task LogoutSignsOutAndRaisesLoggedOut()
    {
        await LoginAsync(Ada);
        bool raised = false;
        Module.LoggedOut += (_, _) => raised = true;

        await Module.LogoutAsync();

        Assert.True(raised);
        // OtherApp sees the sign-out because the service state is shared.
        Assert.Null(OtherApp.GetCurrentUser());
    }

    [Fact]
    public async Task BalancesComeFromTheWallet()
    {
        await LoginAsync(Ada);
        // The wallet is set after login, so balances are read when requested.
        AccountManagerClient.Wallet = new IxtelinWallet { GoldBalance = 120, SilverBalance = 3.5 };

        var balances = await Module.GetUserBalancesAsync();

        Assert.Equal((120.0, 3.5), (balances.Gold, balances.Silver));
    }

    [Fact]
    public async Task MissingBalanceIsZeroAndWalletFailureIsNatashaSDKException()
    {
        await LoginAsync(Ada);
        // GoldBalance is null here and must read as 0.0.
        AccountManagerClient.Wallet = new IxtelinWallet { SilverBalance = 2 };
        var balances = await Module.GetUserBalancesAsync();
        Assert.Equal((0.0, 2.0), (balances.Gold, balances.Silver));

        // After logout GetWalletAsync throws InvalidOperationException, which must arrive wrapped.
        await Module.LogoutAsync();
        var ex = await Assert.ThrowsAsync<NatashaSDKException>(() => Module.GetUserBalancesAsync());
        Assert.IsType<InvalidOperationException>(ex.InnerException);
    }

    [Fact]
    public async Task SetLanguageGoesToTheAccountManagerAndLanguageFollows()
    {
        await LoginAsync(Ada);
        var languages = new List<string>();
        Module.LanguageChanged += (_, e) => languages.Add(e.Language);

        await Module.SetLanguageAsync(LanguageTags.de);

        Assert.Equal(Languages.German, OtherApp.GetUILanguage().Language);
        Assert.Equal([LanguageTags.de], languages);
        Assert.Equal(LanguageTags.de, Module.Language);
    }

    [Fact]
    public async Task LanguageTagsMapBothWaysUnknownAndDefaultAsEnglish()
    {
        await LoginAsync(Ada);
        // Ten tags that must round-trip. The system tag is left out because it maps to English and
        // would read back as en.
        string[] tags = [LanguageTags.zhCN, LanguageTags.zhCHT, LanguageTags.en, LanguageTags.fr, LanguageTags.de,
            LanguageTags.ja, LanguageTags.ko, LanguageTags.pt, LanguageTags.ru, LanguageTags.es];
        foreach (var tag in tags)
        {
            await Module.SetLanguageAsync(tag);
            Assert.Equal(tag, Module.Language);
        }

        await Module.SetLanguageAsync(LanguageTags.system);
        Assert.Equal(Languages.English, OtherApp.GetUILanguage().Language);
        // Switches to ja first so that setting Default is a real change, which must then read back
        // as en.
        await Module.SetLanguageAsync(LanguageTags.ja);
        OtherApp.SetUILanguage(Languages.Default);
        Assert.Equal(LanguageTags.en, Module.Language);
    }

    [Fact]
    public async Task SetThemeGoesToTheAccountManagerAndThemeFollows()
    {
        await LoginAsync(Ada);

        // Each theme is checked both in the account manager and on the module.
        await Module.SetThemeAsync(ThemeNames.Light);
        Assert.Equal((UiTheme.Light, ThemeNames.Light), (OtherApp.GetUITheme(), Module.Theme));
        await Module.SetThemeAsync(ThemeNames.Dark);
        Assert.Equal((UiTheme.Dark, ThemeNames.Dark), (OtherApp.GetUITheme(), Module.Theme));
    }
}
