/*
 * Adapts an account-manager client, a central tray and feedback client, and an updater client to
 * IAuthModule. It logs in, caches the user, profile, language and theme, and turns the account
 * manager's notifications into this class's own change events. After the first LoginAsync, the
 * account manager's login, logout, profile, language and theme events are attached once and keep
 * those cached properties in step. The tray side builds one system-tray root on first use. That
 * root holds a booster item and up to four game items, and each game gets a 99x55 image drawn from
 * a local or downloaded cover, or from a background colour and an icon. The public tray and window
 * calls are serialised by one semaphore, and the constructor starts update registration in the
 * background.
 */
using Imazen.WebP;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using MelraZo.Auth.Abstractions;
using Ixtelin.AccountManager;
using MelraZo.Auth.Abstractions.Events;
using MelraZo.Auth.Abstractions.Exceptions;
using MelraZo.Auth.Abstractions.Models;
using MelraZo.Common.Abstractions;
using LoginEventArgs = Ixtelin.AccountManager.LoginEventArgs;
using Ixtelin.ActionService;
using LogoutEventArgs = Ixtelin.AccountManager.LogoutEventArgs;

namespace MelraZo.Auth;

public class AuthModule : IAuthModule
{
    private readonly ICortexLogger _logger;
    /// <summary>
    /// Set by Dispose and read only by the background update registration, which then stops quietly
    /// instead of logging a failure.
    /// </summary>
    private bool _disposed = false;

    /// <summary>
    /// Written by LoginAsync and again by the LoginComplete handler whenever a later login succeeds
    /// or migrates.
    /// </summary>
    public CortexUser User { get; private set; }
    /// <summary>
    /// Starts at LanguageTags.system and is replaced only when the account manager reports a
    /// different non-empty tag.
    /// </summary>
    public string Language { get; private set; } = LanguageTags.system;
    public CortexUserProfile Profile { get; private set; }
    /// <summary>
    /// Starts as Dark and, like Language, is replaced only when a different value is reported.
    /// </summary>
    public ThemeNames Theme { get; private set; } = ThemeNames.Dark;

    /// <summary>
    /// UserChanged fires each time a user is stored, and ProfileChanged fires each time a non-null
    /// profile is stored. LanguageChanged and ThemeChanged fire only when the new value differs
    /// from the cached one.
    /// </summary>
    public event EventHandler<UserChangedArgs> UserChanged;
    public event EventHandler<ProfileChangedArgs> ProfileChanged;
    public event EventHandler<LanguageChangedArgs> LanguageChanged;
    public event EventHandler<ThemeChangedArgs> ThemeChanged;
    public event EventHandler LoggedOut;
    public event EventHandler SystrayBoost;
    public event EventHandler SystrayRestore;
    public event EventHandler SystrayExitApp;
    public event EventHandler<SystrayLaunchGameArgs> SystrayLaunchGame;

    /// <summary>
    /// Both codes are handed to the AccountManagerClient constructor and are not read anywhere else
    /// here.
    /// </summary>
    private const string CortexProjectCode = "Kel2";
    private const string CortexServiceCode = "0180";

    private readonly AccountManagerClient _accountManagerClient;

    /// <summary>
    /// Holds 0 or 1. Interlocked.CompareExchange in LoginAsync flips it, so the account-manager
    /// handlers are attached on the first login only, however often LoginAsync runs.
    /// </summary>
    private int _isAccountManagerEventRegistered = 0;

    /// <summary>
    /// SetSystrayGamesAsync takes at most this many games from the list it is given and ignores the
    /// rest.
    /// </summary>
    private const int MaxSystrayGameCount = 4;
    private readonly string _launchPath;
    private readonly ICortexEnvironment _env;
    private readonly ICortexFeedbackConfig _feedbackCfg;
    private readonly IxtelinCentralClient _ixtelinCentral;
    /// <summary>
    /// Last booster text and state pushed to the tray, kept even before the tray exists.
    /// EnsureSystrayAsync seeds the booster item from it, and SystrayBooster_Clicked reads
    /// IsBoosted to choose between boost and restore.
    /// </summary>
    private SystrayBoosterItem _systrayBoosterItem = new SystrayBoosterItem("BOOST", false);
    /// <summary>
    /// Null until EnsureSystrayAsync creates it. It is then published once with
    /// Interlocked.CompareExchange and reused afterwards.
    /// </summary>
    private SystemTrayRoot _systray;
    /// <summary>
    /// Single-slot lock taken by every public tray and window call. _systrayGames is only changed
    /// while it is held, and a game click waits for it for up to one second.
    /// </summary>
    private readonly SemaphoreSlim _ixtelinCentralSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Booster tray item, null until the tray root has been created.
    /// </summary>
    private SystemTrayItem _systrayBooster;
    /// <summary>
    /// Game entries in tray order. Position i holds the i-th game of the most recent
    /// SetSystrayGamesAsync call.
    /// </summary>
    private readonly List<SystrayGameItem> _systrayGames = [];
    /// <summary>
    /// Used only to download http and https cover images.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Decodes .webp files and image/webp responses. Other formats go through System.Drawing.
    /// </summary>
    private readonly SimpleDecoder _webpDecoder;

    #region Updater

    /// <summary>
    /// MelraZo Updater 的产品名。
    /// </summary>
    private const string IxtelinProjectName = "GameBooster3";
    /// <summary>
    /// Looked up in the application base directory when the product registers for updates.
    /// </summary>
    private const string AppIconFileName = "AppIcon.ico";
    /// <summary>
    /// Endpoint name passed to SetEndpoint during update registration.
    /// </summary>
    private const string UpdateEndpoint = "prod";
    private readonly Ixtelin.Updater.UpdateClient _updateClient;

    #endregion

    /// <summary>
    /// Wires the central client's exit notification and the updater's prepare hook, then starts
    /// RegisterForUpdateAsync without awaiting it. Construction therefore returns before
    /// registration or the update check finish, and their failures only reach the log.
    /// </summary>
    public AuthModule(string launchPath, ICortexEnvironment env, ICortexFeedbackConfig feedbackCfg,
        HttpClient httpClient, ICortexLogger logger)
    {
        this._logger = logger;
        _launchPath = launchPath;
        _env = env;
        _feedbackCfg = feedbackCfg;
        _accountManagerClient = new AccountManagerClient(CortexProjectCode, CortexServiceCode);
        _ixtelinCentral = new IxtelinCentralClient();
        _ixtelinCentral.ExitApp += _ixtelinCentral_ExitApp;

        _httpClient = httpClient;
        _webpDecoder = new SimpleDecoder();

        _updateClient = new();
        // Attached before registration starts, so the reload path is already supplied for any
        // update the background registration leads to.
        _updateClient.PrepareForUpdate += _updateClient_PrepareForUpdate;
        // The returned task is discarded. Exceptions raised inside it are caught and logged by
        // RegisterForUpdateAsync itself.
        RegisterForUpdateAsync();
    }

    /// <summary>
    /// Reuses an existing session when the account manager reports a current user, and otherwise
    /// runs an interactive login bounded by timeout and ct. The user and, for non-guests, the
    /// profile are stored and announced before the task completes. Language and theme are fetched
    /// afterwards and may change after the caller already holds the result. A failure to read the
    /// current session propagates as NatashaSDKException.
    /// </summary>
    public Task<CortexUser> LoginAsync(TimeSpan timeout, CancellationToken ct)
    {
        async Task<CortexUser> doLogin()
        {
            CortexUser user = await GetUserAsync(); // 先尝试获取已有的session
            if (user == null)
            {
                user = await LoginInnerAsync(timeout, ct);
            }

            // User is stored and UserChanged raised even for a guest. For guests only the profile
            // step below is skipped.
            User = user;
            UserChanged?.Invoke(this, new UserChangedArgs(user));
            if (!user.IsGuest)
            {
                try
                {
                    // A profile failure is logged and not rethrown, so login still succeeds.
                    // Profile then keeps whatever value it held before the call.
                    Profile = await GetUserProfileAsync();
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Get profile failed.");
                }

                // Checks the property rather than a fresh result, so after a failed fetch a
                // profile left from an earlier login is announced again.
                if (Profile != null)
                {
                    ProfileChanged?.Invoke(this, new ProfileChangedArgs(Profile));
                }
            }

            // Not awaited, so LanguageChanged may be raised after the returned task has completed.
            // An empty tag or one equal to the cached Language is ignored.
            GetLanguageAsync().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Warn(task.Exception, "Get language failed.");
                }
                else if (task.IsCompletedSuccessfully)
                {
                    var lang = task.Result;

                    if (!string.IsNullOrEmpty(lang) && lang != Language)
                    {
                        Language = lang;
                        LanguageChanged?.Invoke(this, new LanguageChangedArgs(lang));
                    }
                }
            });

            // Same pattern as language. Because ThemeNames is an enum there is no empty case, only
            // the comparison with the cached Theme.
            GetThemeAsync().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Warn(task.Exception, "Get theme failed.");
                }
                else if (task.IsCompletedSuccessfully)
                {
                    var theme = task.Result;

                    if (theme != Theme)
                    {
                        Theme = theme;
                        ThemeChanged?.Invoke(this, new ThemeChangedArgs(theme));
                    }
                }
            });

            // Handlers are attached after the initial user is stored, so later account-manager
            // events update the same cached state. CompareExchange returns 0 only to the first
            // caller, which prevents duplicate handlers on repeated logins.
            if (Interlocked.CompareExchange(ref _isAccountManagerEventRegistered, 1, 0) == 0)
            {
                _accountManagerClient.LoginComplete += _accountManagerClient_LoginComplete;
                _accountManagerClient.LogoutComplete += _accountManagerClient_LogoutComplete;
                _accountManagerClient.UserProfileUpdated += _accountManagerClient_UserProfileUpdated;
                _accountManagerClient.UILanguageChanged += _accountManagerClient_UILanguageChanged;
                _accountManagerClient.UIThemeChanged += _accountManagerClient_UIThemeChanged;
            }

            return user;
        }

        return doLogin();
    }


    /// <summary>
    /// Only starts the logout. LoggedOut is raised later by _accountManagerClient_LogoutComplete,
    /// which is attached during the first LoginAsync. A failure to start the logout is wrapped in
    /// NatashaSDKException.
    /// </summary>
    public Task LogoutAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                _accountManagerClient.StartLogout();
            }
            catch (Exception ex)
            {
                throw new NatashaSDKException("Logout failed.", ex);
            }
        });
    }

    /// <summary>
    /// Fetches the wallet on the thread pool and copies the balances into locals captured by the
    /// lambda. A missing gold or silver value becomes 0, and a fetch failure surfaces as
    /// NatashaSDKException.
    /// </summary>
    public async Task<CortexUserBalances> GetUserBalancesAsync()
    { 
        double gold = 0;
        double silver = 0;
        await Task.Run(async () =>
        {
            IxtelinWallet wallet;

            try
            {
                wallet = await _accountManagerClient.GetWalletAsync();
            }
            catch (Exception ex)
            {
                throw new NatashaSDKException("Get balances failed.", ex);
            }

            gold = wallet.GoldBalance.GetValueOrDefault();
            silver = wallet.SilverBalance.GetValueOrDefault();
        });

        return new CortexUserBalances
        {
            Gold = gold,
            Silver = silver
        };
    }

    /// <summary>
    /// Tags outside the ten mapped ones are sent as English through ConvertLanguageTagToLanguage.
    /// The cached Language is not changed here; it follows the UILanguageChanged event.
    /// </summary>
    public async Task SetLanguageAsync(string language)
    {
        await Task.Run(() =>
        {
            try
            {
                var ixtelinLanguage = ConvertLanguageTagToLanguage(language);
                _accountManagerClient.SetUILanguage(ixtelinLanguage);
            }
            catch (Exception e)
            {
                throw new NatashaSDKException("Set language failed.", e);
            }
        });
    }

    /// <summary>
    /// Unknown theme values are sent as Dark. Theme itself changes only when the account manager
    /// raises UIThemeChanged.
    /// </summary>
    public async Task SetThemeAsync(ThemeNames theme)
    {
        await Task.Run(() =>
        {
            try
            {
                UiTheme uiTheme = ConvertThemeNameToUiTheme(theme);
                _accountManagerClient.SetUITheme(uiTheme);
            }
            catch (Exception e)
            {
                throw new NatashaSDKException("Set theme failed.", e);
            }
        });
    }

    /// <summary>
    /// Creates the tray on first use, then touches the booster item only when the text or boosted
    /// state differs from the cached copy. The first real change also makes the item checkable,
    /// because EnsureSystrayAsync creates it non-checkable. Any failure, including tray creation,
    /// is wrapped in NatashaSDKException.
    /// </summary>
    public async Task SetSystrayBoosterTextAsync(string text, bool isBoosted)
    {
        try
        {
            // The lock spans both tray creation and the update, so concurrent callers apply their
            // booster changes one after another.
            await _ixtelinCentralSemaphore.WaitAsync();

            await EnsureSystrayAsync();

            await Task.Run(() =>
            {
                // Compares against the cached copy rather than the tray item, so repeating the
                // same text and state is a no-op.
                if (_systrayBoosterItem.Text != text || _systrayBoosterItem.IsBoosted != isBoosted)
                {
                    var toModifyItem = _systrayBooster;
                    if (toModifyItem != null)
                    {
                        // The cache and the tray item are written together, so
                        // SystrayBooster_Clicked, which reads the cache, agrees with the checkmark
                        // the user sees.
                        toModifyItem.Checked = _systrayBoosterItem.IsBoosted = isBoosted;
                        toModifyItem.Text = _systrayBoosterItem.Text = text;
                        if (!toModifyItem.IsCheckable)
                        {
                            toModifyItem.IsCheckable = true;
                        }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Set booster text failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    /// <summary>
    /// Reconciles the tray's game entries with the list by position. Entries beyond the new count
    /// are removed from the end, existing positions are updated in place, and missing positions are
    /// appended. Example: with 3 entries shown and 5 games passed, the first 4 games are used,
    /// positions 0 to 2 are updated and one entry is added at position 3. A null list removes every
    /// game entry.
    /// </summary>
    public async Task SetSystrayGamesAsync(IEnumerable<SystrayGame> games)
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            var systray = await EnsureSystrayAsync();

            await Task.Run(() =>
            {
                //新建、更新的数据源
                SystrayGame[] newGames = games?.Take(MaxSystrayGameCount).ToArray() ?? [];
                //删除系统托盘中多余的游戏
                for (int i = _systrayGames.Count - 1; i >= newGames.Length; i--)
                {
                    // The loop runs from the highest index down to the new length, so RemoveAt
                    // does not shift entries still to be visited. Each removed entry has its
                    // pending download cancelled and its bitmap disposed before it leaves the
                    // tray.
                    var item = _systrayGames[i];
                    item.ImageCreateCTS?.Cancel();
                    item.SystrayItem.DisplayImage?.Dispose();
                    systray.RemoveItem(item.SystrayItem.Id);
                    _systrayGames.RemoveAt(i);
                }

                //新增、修改游戏至期望的索引
                for (int i = 0; i < newGames.Length; i++)
                {
                    SystrayGame newGame = newGames[i];
                    // An existing slot keeps its tray item. The name is pushed only when it
                    // changed, and the image is rebuilt only when NeedUpdateGameCover reports that
                    // a field the picture depends on changed.
                    if (_systrayGames.Count > i)
                    {
                        var sysGame = _systrayGames[i];
                        var oldGame = sysGame.Game;
                        sysGame.Game = newGame;
                        if (oldGame.Name != newGame.Name)
                        {
                            sysGame.SystrayItem.Text = newGame.Name;
                        }

                        if (NeedUpdateGameCover(oldGame, newGame))
                        {
                            // Cancels any cover download still running for the old data before
                            // starting one for the new data.
                            sysGame.ImageCreateCTS?.Cancel();
                            CreateSystrayDisplayImage(sysGame);
                        }
                    }
                    else
                    {
                        // Every game item shares one click handler, which finds the game by item
                        // Id, so no per-game state is captured here.
                        var item = new SystemTrayItem(newGame.Name, "");
                        item.Clicked += SystrayGame_Clicked;
                        var sysGame = new SystrayGameItem
                        {
                            Game = newGame,
                            SystrayItem = item
                        };
                        // The image is started before the item is added, so a local or drawn
                        // picture is already set when the item appears. A remote cover arrives
                        // later.
                        CreateSystrayDisplayImage(sysGame);
                        systray.AddItem(item);
                        _systrayGames.Add(sysGame);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Set games failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    /// <summary>
    /// Finds the entry by game Id and rebuilds its image from the new cover, background and icon
    /// without comparing them. An Id not in the tray is ignored, and the tray is not created here.
    /// </summary>
    public async Task SetSystrayGameCoverAsync(SystrayGame newGame)
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            await Task.Run(() =>
            {
                var item = _systrayGames.FirstOrDefault(sg => sg.Game.Id == newGame.Id);
                if (item != null)
                {
                    item.Game.Cover = newGame.Cover;
                    item.Game.Background = newGame.Background;
                    item.Game.Icon = newGame.Icon;
                    item.ImageCreateCTS?.Cancel();
                    CreateSystrayDisplayImage(item);
                }
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Set game cover failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    /// <summary>
    /// Finds the entry by game Id and updates both the tray text and the stored name. Nothing
    /// happens when the Id is absent or the name is unchanged.
    /// </summary>
    public async Task SetSystrayGameNameAsync(SystrayGame newGame)
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            await Task.Run(() =>
            {
                var item = _systrayGames.FirstOrDefault(sg => sg.Game.Id == newGame.Id);
                if (item != null && item.Game.Name != newGame.Name)
                {
                    item.SystrayItem.Text = newGame.Name;
                    item.Game.Name = newGame.Name;
                }
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Set game cover failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    /// <summary>
    /// Uses the same lock as the tray calls, so the feedback page opens only after any tray update
    /// in progress has finished.
    /// </summary>
    public async Task OpenFeedbackWindowAsync()
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            await OpenFeedbackWindowAsync(FeedbackData.FeedbackCategory.Other);
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("OpenFeedbackWindowAsync failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    /// <summary>
    /// Same as the feedback window but with the Crash category, which selects a different file
    /// group from the feedback config.
    /// </summary>
    public async Task OpenCrashWindowAsync()
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            await OpenFeedbackWindowAsync(FeedbackData.FeedbackCategory.Crash);
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("OpenFeedbackWindowAsync failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    /// <summary>
    /// Shows one central-client page on the thread pool while holding the tray lock. The password
    /// and update windows below follow the same pattern.
    /// </summary>
    public async Task OpenProfileWindowAsync()
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            await Task.Run(() =>
            {
                _ixtelinCentral.ShowPage(IxtelinCentralPages.Profile);
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("OpenFeedbackWindowAsync failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    public async Task OpenPasswordWindowAsync()
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            await Task.Run(() =>
            {
                _ixtelinCentral.ShowPage(IxtelinCentralPages.PasswordManager);
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("OpenFeedbackWindowAsync failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    public async Task OpenUpdateWindowAsync()
    {
        try
        {
            await _ixtelinCentralSemaphore.WaitAsync();

            await Task.Run(() =>
            {
                _ixtelinCentral.ShowPage(IxtelinCentralPages.UpdateSettings);
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("OpenFeedbackWindowAsync failed.", ex);
        }
        finally
        {
            _ixtelinCentralSemaphore.Release();
        }
    }

    /// <summary>
    /// Sets _disposed before disposing the clients, so a background registration failing at this
    /// point returns without logging.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _accountManagerClient.Dispose();
        _ixtelinCentral.Dispose();
        _updateClient.Dispose();
    }

    #region AccountManager events

    /// <summary>
    /// Also runs after the initial login, whenever the account manager reports a later success or
    /// migration, and replaces User. Other results are ignored.
    /// </summary>
    private void _accountManagerClient_LoginComplete(object sender, LoginEventArgs e)
    {
        if (e.Result == LoginResult.Success || e.Result == LoginResult.Migrated)
        {
            var user = ConvertIxtelinUserToCortexUser(e.User);
            User = user;
            UserChanged?.Invoke(this, new UserChangedArgs(user));
        }
    }

    /// <summary>
    /// Only raises LoggedOut. User and Profile keep their last values.
    /// </summary>
    private void _accountManagerClient_LogoutComplete(object sender, LogoutEventArgs e)
    {
        LoggedOut?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null profile is ignored, so Profile keeps its previous value and no event fires.
    /// </summary>
    private void _accountManagerClient_UserProfileUpdated(object sender, UserProfileUpdatedEventArgs e)
    {
        if (e.Profile != null)
        {
            var profile = ConvertUserProfileToCortexUserProfile(e.Profile);
            Profile = profile;
            ProfileChanged?.Invoke(this, new ProfileChangedArgs(profile));
        }
    }

    /// <summary>
    /// Mapping goes through ConvertLanguageToLanguageTag, so Default or any unlisted language
    /// arrives as the English tag.
    /// </summary>
    private void _accountManagerClient_UILanguageChanged(object sender, UILanguageChangedEventArgs e)
    {
        var lang = ConvertLanguageToLanguageTag(e.NewLanguage.Language);
        if (lang != Language)
        {
            Language = lang;
            LanguageChanged?.Invoke(this, new LanguageChangedArgs(lang));
        }
    }

    private void _accountManagerClient_UIThemeChanged(object sender, UIThemeChangedEventArgs e)
    {
        ThemeNames theme = ConvertUiThemeToThemeName(e.NewTheme);

        if (theme != Theme)
        {
            Theme = theme;
            ThemeChanged?.Invoke(this, new ThemeChangedArgs(theme));
        }
    }

    /// <summary>
    /// Turns the event-based login into a task. The first LoginComplete reporting Success or
    /// Migrated completes it with the user. It faults if StartLogin throws, is cancelled when ct
    /// fires, and faults with TimeoutException once timeout elapses. Every path uses TrySet and
    /// detaches the handler, so whichever happens first decides the outcome.
    /// </summary>
    private Task<CortexUser> LoginInnerAsync(TimeSpan timeout, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<CortexUser>();
        var timeoutCts = new CancellationTokenSource();

        EventHandler<LoginEventArgs> handler = null;

        handler = (sender, e) =>
        {
            // Other results leave the handler attached, so a later successful attempt can still
            // complete the task before the timeout or cancellation.
            if (e.Result == LoginResult.Success || e.Result == LoginResult.Migrated)
            {
                _accountManagerClient.LoginComplete -= handler;
                var user = ConvertIxtelinUserToCortexUser(e.User);
                tcs.TrySetResult(user);
            }
        };

        // Attached before StartLogin runs, so a completion raised during StartLogin is not missed.
        _accountManagerClient.LoginComplete += handler;

        Task.Run(() =>
        {
            try
            {
                _accountManagerClient.StartLogin();
            }
            catch (Exception ex)
            {
                _accountManagerClient.LoginComplete -= handler;
                tcs.TrySetException(ex);
            }
        });

        // If ct is already cancelled, Register runs the callback immediately and the task is
        // cancelled at once.
        ct.Register(() =>
        {
            _accountManagerClient.LoginComplete -= handler;
            tcs.TrySetCanceled();
        });

        // The delay is cancelled through timeoutCts once the task finishes any other way, and a
        // cancelled delay skips the timeout branch. Example: with a 30-second timeout and a login
        // after 5 seconds, the delay is cancelled and no TimeoutException is set.
        Task.Delay(timeout, timeoutCts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled && !t.IsFaulted)
            {
                _accountManagerClient.LoginComplete -= handler;
                tcs.TrySetException(new TimeoutException($"Login over time: {timeout}"));
            }
        });

        tcs.Task.ContinueWith(t => timeoutCts.Cancel());

        return tcs.Task;
    }

    /// <summary>
    /// Returns null when the account manager has no current user, which LoginAsync takes as the
    /// signal to log in. Failures of the call become NatashaSDKException.
    /// </summary>
    private async Task<CortexUser> GetUserAsync()
    {
        IxtelinUser u;
        try
        {
            u = await Task.Run(() => _accountManagerClient.GetCurrentUser());
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Get user error:", ex);
        }

        if (u == null)
        {
            return null;
        }

        return ConvertIxtelinUserToCortexUser(u);
    }

    /// <summary>
    /// Returns null when the account manager has no profile. Failures are wrapped, and LoginAsync
    /// logs them instead of failing.
    /// </summary>
    private async Task<CortexUserProfile> GetUserProfileAsync()
    {
        UserProfile p;
        try
        {
            p = await Task.Run(() => _accountManagerClient.GetUserProfile());
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Get user profile error:", ex);
        }

        if (p == null)
        {
            return null;
        }

        return ConvertUserProfileToCortexUserProfile(p);
    }

    /// <summary>
    /// Maps the account manager's language to a tag. Failures become NatashaSDKException, which the
    /// LoginAsync continuation logs.
    /// </summary>
    private async Task<string> GetLanguageAsync()
    {
        Languages lang = Languages.English;
        try
        {
            lang = await Task.Run(() =>
            {
                var ixtelinLanguage = _accountManagerClient.GetUILanguage();
                return ixtelinLanguage.Language;
            });
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Get language failed.", ex);
        }

        return ConvertLanguageToLanguageTag(lang);
    }

    /// <summary>
    /// Maps the account manager's theme to ThemeNames. Failures are wrapped and then logged by the
    /// LoginAsync continuation.
    /// </summary>
    private async Task<ThemeNames> GetThemeAsync()
    {
        UiTheme theme = UiTheme.Dark;
        try
        {
            theme = await Task.Run(() => _accountManagerClient.GetUITheme());
        }
        catch (Exception ex)
        {
            throw new NatashaSDKException("Get theme failed.", ex);
        }

        return ConvertUiThemeToThemeName(theme);
    }

    #endregion

    #region convert

    /// <summary>
    /// Account is filled from LoginId. Id, Token and IsGuest are copied unchanged.
    /// </summary>
    private static CortexUser ConvertIxtelinUserToCortexUser(IxtelinUser ixtelinUser)
    {
        return new CortexUser
        {
            Id = ixtelinUser.Id,
            Token = ixtelinUser.Token,
            Account = ixtelinUser.LoginId,
            IsGuest = ixtelinUser.IsGuest
        };
    }

    /// <summary>
    /// NickName is filled from the profile's IxtelinId.
    /// </summary>
    private static CortexUserProfile ConvertUserProfileToCortexUserProfile(UserProfile ixtelinProfile)
    {
        return new CortexUserProfile
        {
            AvatarUrl = ixtelinProfile.AvatarUrl,
            NickName = ixtelinProfile.IxtelinId
        };
    }

    /// <summary>
    /// Default and any value without a case map to the English tag.
    /// </summary>
    private static string ConvertLanguageToLanguageTag(Languages languages)
    {
        switch (languages)
        {
            case Languages.Chinese:
                return LanguageTags.zhCN;
            case Languages.ChineseTraditional:
                return LanguageTags.zhCHT;
            case Languages.English:
                return LanguageTags.en;
            case Languages.French:
                return LanguageTags.fr;
            case Languages.German:
                return LanguageTags.de;
            case Languages.Japanese:
                return LanguageTags.ja;
            case Languages.Korean:
                return LanguageTags.ko;
            case Languages.Portuguese:
                return LanguageTags.pt;
            case Languages.Russian:
                return LanguageTags.ru;
            case Languages.Spanish:
                return LanguageTags.es;
            case Languages.Default:
            default:
                return LanguageTags.en;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against the LanguageTags constants. Unknown or null tags fall to
    /// English.
    /// </summary>
    private static Languages ConvertLanguageTagToLanguage(string langTag)
    {
        switch (langTag)
        {
            case LanguageTags.zhCN:
                return Languages.Chinese;
            case LanguageTags.zhCHT:
                return Languages.ChineseTraditional;
            case LanguageTags.en:
                return Languages.English;
            case LanguageTags.fr:
                return Languages.French;
            case LanguageTags.de:
                return Languages.German;
            case LanguageTags.ja:
                return Languages.Japanese;
            case LanguageTags.ko:
                return Languages.Korean;
            case LanguageTags.pt:
                return Languages.Portuguese;
            case LanguageTags.ru:
                return Languages.Russian;
            case LanguageTags.es:
                return Languages.Spanish;
            default:
                return Languages.English;
        }
    }

    /// <summary>
    /// Only Light maps to Light; every other value becomes Dark.
    /// </summary>
    private static ThemeNames ConvertUiThemeToThemeName(UiTheme uiTheme)
    {
        switch (uiTheme)
        {
            case UiTheme.Light:
                return ThemeNames.Light;
            case UiTheme.Dark:
                return ThemeNames.Dark;
            default:
                return ThemeNames.Dark;
        }
    }

    /// <summary>
    /// Only Light maps to Light; every other value becomes Dark.
    /// </summary>
    private static UiTheme ConvertThemeNameToUiTheme(ThemeNames theme)
    {
        switch (theme)
        {
            case ThemeNames.Light:
                return UiTheme.Light;
            case ThemeNames.Dark:
                return UiTheme.Dark;
            default:
                return UiTheme.Dark;
        }
    }

    #endregion

    #region Ixtelin Central

    /// <summary>
    /// Only exit requests for MelraZo or GameBooster3 are forwarded as SystrayExitApp. Requests for
    /// other apps are ignored.
    /// </summary>
    private void _ixtelinCentral_ExitApp(object sender, AppExitEventArgs e)
    {
        if (e.Application == IxtelinApps.MelraZo || e.Application == IxtelinApps.GameBooster3)
        {
            SystrayExitApp?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raises SystrayRestore when the cached state is boosted and SystrayBoost otherwise. The state
    /// is not changed here; it comes back through SetSystrayBoosterTextAsync.
    /// </summary>
    private void SystrayBooster_Clicked(object sender, EventArgs e)
    {
        if (_systrayBoosterItem.IsBoosted)
        {
            SystrayRestore?.Invoke(this, e);
        }
        else
        {
            SystrayBoost?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Being async void, it catches and logs every exception so nothing escapes the tray callback.
    /// It waits at most one second for the lock, proceeds even without it, and releases only if the
    /// lock was acquired.
    /// </summary>
    private async void SystrayGame_Clicked(object sender, EventArgs e)
    {
        bool isLocked = await _ixtelinCentralSemaphore.WaitAsync(TimeSpan.FromSeconds(1));

        try
        {
            if (sender is not SystemTrayItem systrayItem)
            {
                _logger.Warn("sender is not a SystemTrayItem object");
                return;
            }

            // Matches on the tray item Id, which stays the same while SetSystrayGamesAsync swaps
            // the game stored in that slot. The raised Id is whatever game the slot holds at click
            // time.
            var sgItem = _systrayGames.FirstOrDefault(sg => sg.SystrayItem.Id == systrayItem.Id);
            if (sgItem == null)
            {
                _logger.Warn("Can not found SystrayGame: id=" + systrayItem.Id);
                return;
            }

            SystrayLaunchGame?.Invoke(this, new SystrayLaunchGameArgs(sgItem.Game.Id));
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Do systray game click failed.");
        }
        finally
        {
            if (isLocked)
            {
                _ixtelinCentralSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// Gathers the category's feedback file group, keeps only files that exist on disk, and
    /// attaches the app version with logs included. It sets this data as the feedback template
    /// before showing the feedback page.
    /// </summary>
    private Task OpenFeedbackWindowAsync(FeedbackData.FeedbackCategory category)
    {
        return Task.Run(() =>
        {
            //打开系统窗口
            var feedback = _feedbackCfg.GetExpandedGroup(category.ToString(), false);
            var files = new List<string>();
            // A missing group or an empty group sends an empty SupplementalFiles list.
            if (feedback != null && feedback.Files.Count > 0)
            {
                foreach (string file in feedback.Files)
                {
                    if (File.Exists(file))
                    {
                        files.Add(file);
                    }
                }
            }

            //信息
            var fbData = new FeedbackData
            {
                Category = category,
                SupplementalData = _env.Version.ToString(),
                IncludeLogs = true,
                SupplementalFiles = files
            };

            _ixtelinCentral.SetFeedbackTemplate(IxtelinApps.MelraZo, fbData);

            //显示窗口
            _ixtelinCentral.ShowFeedbackPage(IxtelinApps.MelraZo);
        });
    }

    /// <summary>
    /// Returns the existing root when there is one. Otherwise it builds a root on the thread pool
    /// and publishes it with CompareExchange. Only the winning caller sets the launch path, adds
    /// the booster item and registers the root with the central client; a losing root is dropped.
    /// </summary>
    private async Task<SystemTrayRoot> EnsureSystrayAsync()
    {
        if (_systray != null)
        {
            return _systray;
        }

        await Task.Run(() =>
        {
            var systray = new SystemTrayRoot(IxtelinApps.MelraZo);
            if (Interlocked.CompareExchange(ref _systray, systray, null) == null)
            {
                systray.LaunchPath = _launchPath;
                systray.LaunchArguments = string.Empty;

                var booster = new SystemTrayItem(_systrayBoosterItem.Text, "");
                booster.Type = SystemTrayItem.SpecialType.Favorite;
                booster.Checked = _systrayBoosterItem.IsBoosted;
                booster.Clicked += SystrayBooster_Clicked;
                // Stays non-checkable until SetSystrayBoosterTextAsync first changes the text or
                // state.
                booster.IsCheckable = false;
                _systrayBooster = booster;
                systray.AddItem(booster);

                _ixtelinCentral.SetSystemTray(systray);
            }
        });

        return _systray;
    }

    /// <summary>
    /// Fixed 99x55 pixel game image. Icons inside it are drawn at min(99, 55) - 16 = 39 pixels
    /// square.
    /// </summary>
    private static Size SystrayGameSize = new(99, 55);

    /// <summary>
    /// A changed cover always needs a redraw. When a non-empty cover is unchanged, icon and
    /// background are ignored because the cover takes precedence. When the cover is empty on both
    /// sides, the picture comes from icon and background, so a change in either needs a redraw.
    /// Example: cover empty before and after with a new icon returns true.
    /// </summary>
    private static bool NeedUpdateGameCover(SystrayGame oldGame, SystrayGame newGame)
    {
        if (oldGame.Cover != newGame.Cover)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(newGame.Cover))
        {
            return false;
        }

        if (oldGame.Icon != newGame.Icon)
        {
            return true;
        }

        if (oldGame.Background != newGame.Background)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the image source from the cover's scheme. A file cover is drawn stretched to 99x55. An
    /// empty or http/https cover first gets a placeholder from the background colour and icon, and
    /// an http/https cover is then downloaded in the background to replace it. Other schemes draw
    /// nothing. The method returns before any download finishes.
    /// </summary>
    private void CreateSystrayDisplayImage(SystrayGameItem sysGame)
    {
        Uri cover = !string.IsNullOrEmpty(sysGame.Game.Cover) ? new Uri(sysGame.Game.Cover) : null;

        //处理本地文件图片
        if (cover != null && cover.Scheme == Uri.UriSchemeFile)
        {
            if (TryGetImage(cover, out Image coverImg, out Exception exGetCover))
            {
                if (TryCreateSystrayDisplayImage(null, coverImg, null, out Bitmap disImage, out Exception ex))
                {
                    if (!TrySetSystrayDisplayImage(sysGame.SystrayItem, disImage, out Exception exSetDisplayImage))
                    {
                        disImage.Dispose();
                        _logger.Warn(exSetDisplayImage, "Set DisplayImage failed: " + sysGame.Game.Name);
                    }
                }
                else
                {
                    _logger.Warn(ex, "Create DisplayImage failed: " + sysGame.Game.Name);
                }
                // The loaded cover is disposed once it has been drawn into the separate display
                // bitmap.
                coverImg.Dispose();
            }
            else
            {
                _logger.Warn(exGetCover, "Get Image failed: " + sysGame.Game.Name);
            }
        }
        //用background和icon绘制
        else if (cover == null || cover.Scheme == Uri.UriSchemeHttp || cover.Scheme == Uri.UriSchemeHttps)
        {
            // A failed icon load is only logged, and the background is still drawn without an
            // icon. TryGetImage accepts file URIs only, so an http icon fails here.
            Image icon = null;
            if (!string.IsNullOrEmpty(sysGame.Game.Icon))
            {
                if (!TryGetImage(new Uri(sysGame.Game.Icon), out icon, out Exception exGetIcon))
                {
                    this._logger.Warn(exGetIcon, "Get image failed: " + sysGame.Game.Name);
                }
            }

            if (TryCreateSystrayDisplayImage(sysGame.Game.Background, null, icon, out Bitmap disImg, out Exception ex))
            {
                if (!TrySetSystrayDisplayImage(sysGame.SystrayItem, disImg, out Exception exSetDisplayImage))
                {
                    disImg.Dispose();
                    _logger.Warn(exSetDisplayImage, "Set DisplayImage failed: " + sysGame.Game.Name);
                }
            }
            else
            {
                _logger.Warn(ex, "Create DisplayImage failed: " + sysGame.Game.Name);
            }

            icon?.Dispose();
        }

        //cover不为空，且是网络资源
        if (cover != null)
        {
            if (cover.Scheme == Uri.UriSchemeHttp || cover.Scheme == Uri.UriSchemeHttps)
            {
                // Callers cancel the previous source before calling here. This new source is the
                // one later updates will cancel.
                var cts = new CancellationTokenSource();
                sysGame.ImageCreateCTS = cts;

                // A cancelled download is neither faulted nor successful, so the continuation does
                // nothing and the placeholder stays.
                GetImageAsync(cover, cts.Token).ContinueWith(t =>
                {
                    if (t.IsFaulted && t.Exception != null)
                    {
                        this._logger?.Warn(t.Exception, "Game image create failed: " + sysGame.Game.Name);
                    }
                    else if (t.IsCompletedSuccessfully)
                    {
                        if (TryCreateSystrayDisplayImage(null, t.Result, null, out Bitmap disImage, out Exception ex))
                        {
                            if (!TrySetSystrayDisplayImage(sysGame.SystrayItem, disImage, out Exception exSetDisplayImage))
                            {
                                disImage.Dispose();
                                _logger.Warn(exSetDisplayImage, "Set DisplayImage failed: " + sysGame.Game.Name);
                            }
                        }
                        else
                        {
                            _logger.Warn(ex, "Create DisplayImage failed: " + sysGame.Game.Name);
                        }

                        // The downloaded image is disposed after it has been copied into the
                        // display bitmap.
                        t.Result.Dispose();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Swaps in the new bitmap and disposes the old one only after the assignment succeeds. On
    /// success the item owns image; on failure the old image stays and the caller disposes the new
    /// one.
    /// </summary>
    private static bool TrySetSystrayDisplayImage(SystemTrayItem systrayItem, Bitmap image, out Exception ex)
    {
        ex = null;

        Bitmap oldImage = systrayItem.DisplayImage;
        bool isSuccessed = false;
        try
        {
            systrayItem.DisplayImage = image;
            isSuccessed = true;
        }
        catch (Exception exception)
        {
            ex = exception;
        }

        if (isSuccessed)
        {
            oldImage?.Dispose();
        }

        return isSuccessed;
    }

    /// <summary>
    /// Loads a local file into an Image without throwing. The extension is lower-cased, so .WEBP
    /// goes to the WebP decoder and every other extension to Image.FromFile. Non-file URIs fail
    /// with NotSupportedException.
    /// </summary>
    private bool TryGetImage(Uri uri, out Image image, out Exception ex)
    {
        image = null;
        ex = null;
        if (uri.Scheme != Uri.UriSchemeFile)
        {
            ex = new NotSupportedException($"Only support local file: {uri}");
            return false;
        }

        try
        {
            var ext = Path.GetExtension(uri.LocalPath).ToLower();
            if (ext == ".webp")
            {
                byte[] buffer = File.ReadAllBytes(uri.LocalPath);
                image = _webpDecoder.DecodeFromBytes(buffer, buffer.Length);
            }
            else
            {
                // Image.FromFile keeps the file locked until the returned image is disposed.
                image = Image.FromFile(uri.LocalPath);
            }

            return true;
        }
        catch (Exception e)
        {
            ex = e;
            return false;
        }
    }

    /// <summary>
    /// Remote WebP is recognised by the response's Content-Type, not by the URL extension. A
    /// response without a Content-Type header is not WebP.
    /// </summary>
    private async Task<Image> GetImageAsync(Uri uri, CancellationToken ct)
    {
        // File URIs go through TryGetImage and rethrow its exception. http and https use the
        // shared HttpClient, and ct cancels the request or the copy. Any other scheme throws
        // NotSupportedException.
        if (uri.Scheme == Uri.UriSchemeFile)
        {
            if (TryGetImage(uri, out Image localFileImage, out Exception ex))
            {
                return localFileImage;
            }

            throw ex;
        }

        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(uri, ct);

            // A non-success status throws HttpRequestException, which faults the task; the
            // continuation in CreateSystrayDisplayImage logs it.
            response.EnsureSuccessStatusCode();

            if (response.Content.Headers.ContentType?.MediaType == "image/webp")
            {
                byte[] buffer = await response.Content.ReadAsByteArrayAsync(ct);
                return _webpDecoder.DecodeFromBytes(buffer, buffer.Length);
            }

            // Not disposed: GDI+ reads the stream for as long as the image lives.
            MemoryStream ms = new();

            // The whole body is copied into memory first, because the response is disposed when
            // this method returns while the image still needs its data.
            await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
            await stream.CopyToAsync(ms, ct);
            ms.Seek(0, SeekOrigin.Begin);
            return Image.FromStream(ms);
        }

        throw new NotSupportedException($"Not support this image path scheme: {uri}");
    }

    /// <summary>
    /// Draws a 99x55 premultiplied-ARGB bitmap. A non-null cover is stretched over the whole area
    /// and background and icon are ignored. Otherwise the area is filled with the parsed background
    /// colour, black if the text is missing or invalid, and the icon is centred at 39x39, at
    /// ((99-39)/2, (55-39)/2) = (30, 8). On failure the partial bitmap is disposed; on success the
    /// caller owns it.
    /// </summary>
    private static bool TryCreateSystrayDisplayImage(string background, Image cover, Image icon, out Bitmap gameImage,
        out Exception ex)
    {
        gameImage = null;
        ex = null;

        int width = SystrayGameSize.Width;
        int height = SystrayGameSize.Height;
        var iconSize = Math.Min(width, height) - 16;

        if (!TryConvertStringToColor(background, out Color backgroundColor))
        {
            backgroundColor = Color.Black;
        }

        using Brush brush = new SolidBrush(backgroundColor);

        Bitmap img = null;
        try
        {
            img = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            using (var g = Graphics.FromImage(img))
            {
                if (cover != null)
                {
                    g.DrawImage(cover, new Rectangle(0, 0, width, height));
                }
                else
                {
                    g.FillRectangle(brush, new Rectangle(0, 0, width, height));

                    if (icon != null)
                    {
                        g.DrawImage(icon, new Rectangle((width - iconSize) / 2, (height - iconSize) / 2, iconSize,
                            iconSize));
                    }
                }

                g.Flush();
            }
        }
        catch (Exception exception)
        {
            ex = exception;
            img?.Dispose();
            return false;
        }

        gameImage = img;
        return true;
    }

    /// <summary>
    /// Parses RGB, ARGB, RRGGBB and AARRGGBB hex text after trimming spaces and any leading or
    /// trailing #, with alpha defaulting to 255. Single digits are scaled by 17, so F becomes 255
    /// and 8 becomes 136. Example: "#80FF0000" gives alpha 128, red 255, green 0, blue 0. Any other
    /// length or a non-hex digit returns false with c left black.
    /// </summary>
    private static bool TryConvertStringToColor(string s, out Color c)
    {
        c = Color.Black;
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        s = s.Trim().Trim('#');

        int alpha = 255;
        int red;
        int green;
        int blue;

        if (s.Length == 4)
        {
            if (!int.TryParse(s.Substring(0, 1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out alpha))
            {
                return false;
            }

            alpha *= 17;
            s = s.Substring(1);
        }
        else if (s.Length == 8)
        {
            if (!int.TryParse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out alpha))
            {
                return false;
            }

            s = s.Substring(2);
        }
        else if (s.Length != 3 && s.Length != 6)
        {
            return false;
        }

        // Once any alpha digits are removed, s has either 3 or 6 characters here.
        if (s.Length == 3)
        {
            if (!int.TryParse(s.Substring(0, 1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out red))
            {
                return false;
            }

            if (!int.TryParse(s.Substring(1, 1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out green))
            {
                return false;
            }

            if (!int.TryParse(s.Substring(2, 1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out blue))
            {
                return false;
            }

            red *= 17;
            green *= 17;
            blue *= 17;
        }
        else if (s.Length == 6)
        {
            if (!int.TryParse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out red))
            {
                return false;
            }

            if (!int.TryParse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out green))
            {
                return false;
            }

            if (!int.TryParse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out blue))
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        c = Color.FromArgb(alpha, red, green, blue);
        return true;
    }
    #endregion

    /// <summary>
    /// Points the updater at the launch path as the executable to start again after an update.
    /// </summary>
    private void _updateClient_PrepareForUpdate(object sender, Ixtelin.Updater.PrepareForUpdateEventArgs e)
    {
        e.ReloadExe = _launchPath;
    }

    /// <summary>
    /// Registers the product with its version, data directory and icon path, sets the endpoint and
    /// adds the module, then checks for updates only if none is already known. A registration
    /// failure is logged and the check still runs. After disposal, either failure ends the task
    /// silently, and a registration failure then skips the check.
    /// </summary>
    private Task RegisterForUpdateAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                _updateClient.RegisterForUpdates(new Ixtelin.Updater.ProductDetails(IxtelinProjectName)
                {
                    CurrentVersion = _env.Version,
                    StorageLocation = _env.DataDirectory,
                    IconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppIconFileName)
                });
                _updateClient.SetEndpoint(IxtelinProjectName, UpdateEndpoint, null);
                _updateClient.AddModule(IxtelinProjectName, IxtelinProjectName, _env.Version);
            }
            catch (Exception ex)
            {
                if (_disposed)
                {
                    return;
                }

                _logger.Warn(ex, "register update failed.");
            }

            try
            {
                // A null or empty list from GetUpdates triggers CheckForUpdates, while an update
                // already known skips the check.
                var updateItem = _updateClient.GetUpdates()?.FirstOrDefault();
                if (updateItem == null)
                {
                    _updateClient.CheckForUpdates();
                }
            }
            catch (Exception ex)
            {
                if (_disposed)
                {
                    return;
                }

                _logger.Warn(ex, "Check update failed.");
            }
        });
    }
}
