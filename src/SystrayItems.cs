using Ixtelin.ActionService;
using MelraZo.Auth.Abstractions.Models;

namespace MelraZo.Auth;

/// <summary>
/// The booster item's text and state as last written to the tray.
/// </summary>
internal class SystrayBoosterItem(string text, bool isBoosted)
{
    public string Text { get; set; } = text;
    public bool IsBoosted { get; set; } = isBoosted;
}

/// <summary>
/// A game in the tray, its tray item and the token of its pending cover download.
/// </summary>
internal class SystrayGameItem
{
    public SystrayGame Game { get; set; }
    public SystemTrayItem SystrayItem { get; set; }
    public CancellationTokenSource ImageCreateCTS { get; set; }
}
