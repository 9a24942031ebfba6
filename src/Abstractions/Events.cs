/*
 * Event argument types that carry the new user, profile, language tag, theme or tray game id to
 * handlers of the module's events. Each keeps its constructor value in a read-only property, so a
 * handler can't change what other handlers see.
 */
using MelraZo.Auth.Abstractions.Models;

namespace MelraZo.Auth.Abstractions.Events;

public class UserChangedArgs(CortexUser user) : EventArgs
{
    public CortexUser User { get; } = user;
}

public class ProfileChangedArgs(CortexUserProfile profile) : EventArgs
{
    public CortexUserProfile Profile { get; } = profile;
}

public class LanguageChangedArgs(string language) : EventArgs
{
    public string Language { get; } = language;
}

public class ThemeChangedArgs(ThemeNames theme) : EventArgs
{
    public ThemeNames Theme { get; } = theme;
}

public class SystrayLaunchGameArgs(string id) : EventArgs
{
    public string Id { get; } = id;
}
