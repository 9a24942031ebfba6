/*
 * Declares what the host codes against: the current user, profile, language tag and theme, with a
 * change event for each, plus sign-in, sign-out, balances, settings, tray contents and the service
 * windows. The tray events report what the user picked in the tray, and the setters push values
 * out to the account manager, whose change then comes back through the events.
 */
using MelraZo.Auth.Abstractions.Events;
using MelraZo.Auth.Abstractions.Models;

namespace MelraZo.Auth.Abstractions;

/// <summary>
/// The sign-in and tray module that the host app creates and calls.
/// </summary>
public interface IAuthModule : IDisposable
{
    CortexUser User { get; }
    string Language { get; }
    CortexUserProfile Profile { get; }
    ThemeNames Theme { get; }

    event EventHandler<UserChangedArgs> UserChanged;
    event EventHandler<ProfileChangedArgs> ProfileChanged;
    event EventHandler<LanguageChangedArgs> LanguageChanged;
    event EventHandler<ThemeChangedArgs> ThemeChanged;
    event EventHandler LoggedOut;
    event EventHandler SystrayBoost;
    event EventHandler SystrayRestore;
    event EventHandler SystrayExitApp;
    event EventHandler<SystrayLaunchGameArgs> SystrayLaunchGame;

    /// <summary>
    /// Per the tests, an account that is already signed in is returned at once, and failed results
    /// keep the call waiting. It throws TimeoutException once timeout passes and
    /// OperationCanceledException when ct is cancelled.
    /// </summary>
    Task<CortexUser> LoginAsync(TimeSpan timeout, CancellationToken ct);
    Task LogoutAsync();
    /// <summary>
    /// Per the tests, a balance missing from the wallet reads as 0, and a wallet failure surfaces
    /// as NatashaSDKException with the original as its inner exception.
    /// </summary>
    Task<CortexUserBalances> GetUserBalancesAsync();
    Task SetLanguageAsync(string language);
    Task SetThemeAsync(ThemeNames theme);
    Task SetSystrayBoosterTextAsync(string text, bool isBoosted);
    Task SetSystrayGamesAsync(IEnumerable<SystrayGame> games);
    Task SetSystrayGameCoverAsync(SystrayGame newGame);
    Task SetSystrayGameNameAsync(SystrayGame newGame);
    Task OpenFeedbackWindowAsync();
    Task OpenCrashWindowAsync();
    Task OpenProfileWindowAsync();
    Task OpenPasswordWindowAsync();
    Task OpenUpdateWindowAsync();
}
