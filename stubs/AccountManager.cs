// Stand-in for Ixtelin.AccountManager, the outside account sign-in service, which can't be had here.
// Only what AuthModule calls, plus the service side (static) that the example and the tests use to
// act as the service. The service is one per machine: its state is shared by every client.
namespace Ixtelin.AccountManager;

public enum LoginResult
{
    Success,
    Migrated,
    Failed
}

public enum Languages
{
    Default,
    English,
    Chinese,
    ChineseTraditional,
    French,
    German,
    Japanese,
    Korean,
    Portuguese,
    Russian,
    Spanish
}

public enum UiTheme
{
    Light,
    Dark
}

public class IxtelinUser
{
    public string Id { get; set; }
    public string Token { get; set; }
    public string LoginId { get; set; }
    public bool IsGuest { get; set; }
}

public class UserProfile
{
    public string AvatarUrl { get; set; }
    public string IxtelinId { get; set; }
}

public class IxtelinWallet
{
    public double? GoldBalance { get; set; }
    public double? SilverBalance { get; set; }
}

public class UILanguage(Languages language)
{
    public Languages Language { get; } = language;
}

public class LoginEventArgs(LoginResult result, IxtelinUser user) : EventArgs
{
    public LoginResult Result { get; } = result;
    public IxtelinUser User { get; } = user;
}

public class LogoutEventArgs : EventArgs;

public class UserProfileUpdatedEventArgs(UserProfile profile) : EventArgs
{
    public UserProfile Profile { get; } = profile;
}

public class UILanguageChangedEventArgs(UILanguage newLanguage) : EventArgs
{
    public UILanguage NewLanguage { get; } = newLanguage;
}

public class UIThemeChangedEventArgs(UiTheme newTheme) : EventArgs
{
    public UiTheme NewTheme { get; } = newTheme;
}

public class AccountManagerClient : IDisposable
{
    private static readonly List<AccountManagerClient> Clients = [];
    private static IxtelinUser _currentUser;
    private static UserProfile _profile;
    private static Languages _language = Languages.Default;
    private static UiTheme _theme = UiTheme.Dark;

    /// <summary>Service side: the account that the next StartLogin signs in, as a user would.</summary>
    public static IxtelinUser OfferedAccount { get; set; }

    /// <summary>Service side: the signed-in account's wallet.</summary>
    public static IxtelinWallet Wallet { get; set; } = new();

    public event EventHandler<LoginEventArgs> LoginComplete;
    public event EventHandler<LogoutEventArgs> LogoutComplete;
    public event EventHandler<UserProfileUpdatedEventArgs> UserProfileUpdated;
    public event EventHandler<UILanguageChangedEventArgs> UILanguageChanged;
    public event EventHandler<UIThemeChangedEventArgs> UIThemeChanged;

    public AccountManagerClient(string projectCode, string serviceCode)
    {
        lock (Clients)
        {
            Clients.Add(this);
        }
    }

    public IxtelinUser GetCurrentUser() => _currentUser;

    public UserProfile GetUserProfile() => _profile;

    public Task<IxtelinWallet> GetWalletAsync()
    {
        if (_currentUser == null)
        {
            throw new InvalidOperationException("No user is signed in.");
        }

        return Task.FromResult(Wallet);
    }

    public UILanguage GetUILanguage() => new(_language);

    public UiTheme GetUITheme() => _theme;

    /// <summary>
    /// The real client opens the sign-in window; here the offered account signs in, and with none
    /// offered nothing happens.
    /// </summary>
    public void StartLogin()
    {
        if (OfferedAccount != null)
        {
            SignIn(OfferedAccount, LoginResult.Success);
        }
    }

    public void StartLogout()
    {
        _currentUser = null;
        Raise(c => c.LogoutComplete?.Invoke(c, new LogoutEventArgs()));
    }

    public void SetUILanguage(Languages language)
    {
        _language = language;
        Raise(c => c.UILanguageChanged?.Invoke(c, new UILanguageChangedEventArgs(new UILanguage(language))));
    }

    public void SetUITheme(UiTheme theme)
    {
        _theme = theme;
        Raise(c => c.UIThemeChanged?.Invoke(c, new UIThemeChangedEventArgs(theme)));
    }

    /// <summary>Service side: a sign-in ends with that result; only Success and Migrated sign the user in.</summary>
    public static void SignIn(IxtelinUser user, LoginResult result)
    {
        if (result == LoginResult.Success || result == LoginResult.Migrated)
        {
            _currentUser = user;
        }

        Raise(c => c.LoginComplete?.Invoke(c, new LoginEventArgs(result, user)));
    }

    /// <summary>Service side: the signed-in account's profile changes.</summary>
    public static void UpdateProfile(UserProfile profile)
    {
        _profile = profile;
        Raise(c => c.UserProfileUpdated?.Invoke(c, new UserProfileUpdatedEventArgs(profile)));
    }

    /// <summary>Service side: back to a machine with nobody signed in.</summary>
    public static void Reset()
    {
        _currentUser = OfferedAccount = null;
        _profile = null;
        _language = Languages.Default;
        _theme = UiTheme.Dark;
        Wallet = new();
    }

    private static void Raise(Action<AccountManagerClient> raise)
    {
        AccountManagerClient[] clients;
        lock (Clients)
        {
            clients = Clients.ToArray();
        }

        foreach (var client in clients)
        {
            raise(client);
        }
    }

    public void Dispose()
    {
        lock (Clients)
        {
            Clients.Remove(this);
        }
    }
}
