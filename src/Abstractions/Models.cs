/*
 * Plain data models the module hands to the host: the signed-in user, profile, balances and tray
 * games, the two themes, and the language tags that SetLanguageAsync accepts and Language reports.
 */
namespace MelraZo.Auth.Abstractions.Models;

public class CortexUser
{
    public string Id { get; set; }
    public string Token { get; set; }
    /// <summary>
    /// Filled from the account manager's LoginId, as the account tests assert.
    /// </summary>
    public string Account { get; set; }
    public bool IsGuest { get; set; }
}

public class CortexUserProfile
{
    public string AvatarUrl { get; set; }
    public string NickName { get; set; }
}

public class CortexUserBalances
{
    public double Gold { get; set; }
    public double Silver { get; set; }
}

public class SystrayGame
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>A file, http or https URI.</summary>
    public string Cover { get; set; }
    /// <summary>A hex colour: #RGB, #ARGB, #RRGGBB or #AARRGGBB.</summary>
    public string Background { get; set; }
    /// <summary>A file URI.</summary>
    public string Icon { get; set; }
}

public enum ThemeNames
{
    Light,
    Dark
}

public static class LanguageTags
{
    /// <summary>
    /// Per the tests, this maps to English in the account manager, and an account manager language
    /// of Default reads back as en.
    /// </summary>
    public const string system = "system";
    public const string zhCN = "zh-CN";
    public const string zhCHT = "zh-CHT";
    public const string en = "en";
    public const string fr = "fr";
    public const string de = "de";
    public const string ja = "ja";
    public const string ko = "ko";
    public const string pt = "pt";
    public const string ru = "ru";
    public const string es = "es";
}
