/*
 * Drives the module's tray API and checks the resulting tray items and their images. The tests
 * cover the booster item's check state and click events, a game list capped at four games and
 * updated in place, and name or cover changes by id. They also cover which image a game gets: a
 * file or http cover, a background colour placeholder, or a centred icon. Images are checked by
 * sampling single pixels, and background strings by a theory of valid and invalid colour formats.
 */
using System.Drawing;
using Ixtelin.ActionService;
using MelraZo.Auth.Abstractions.Models;
using Xunit;

namespace MelraZo.Auth.Tests;

public class TrayTests : ModuleTest
{
    // A 4x4 lossless WebP of the colour (240, 200, 0).
    private static readonly byte[] YellowWebP = Convert.FromBase64String("UklGRhwAAABXRUJQVlA4TBAAAAAvA8AAAAdQ5MJH/wMR0f8A");

    [Fact]
    public async Task BoosterItemIsCreatedOnceAndAClickBoostsOrRestores()
    {
        int boosts = 0, restores = 0;
        Module.SystrayBoost += (_, _) => boosts++;
        Module.SystrayRestore += (_, _) => restores++;

        // While the booster is checked, a click raises SystrayRestore; after it is unchecked, the
        // click raises SystrayBoost.
        await Module.SetSystrayBoosterTextAsync("Boosting", true);
        var tray = Tray;
        var booster = Assert.Single(tray.Items);
        Assert.Equal((LaunchPath, SystemTrayItem.SpecialType.Favorite), (tray.LaunchPath, booster.Type));
        Assert.Equal(("Boosting", true, true), (booster.Text, booster.Checked, booster.IsCheckable));
        booster.Click();
        Assert.Equal((0, 1), (boosts, restores));

        await Module.SetSystrayBoosterTextAsync("Boost", false);
        // The second call reuses the same tray and item rather than creating new ones.
        Assert.Same(tray, Tray);
        Assert.Equal(("Boost", false), (Assert.Single(tray.Items).Text, booster.Checked));
        booster.Click();
        Assert.Equal((1, 1), (boosts, restores));
    }

    [Fact]
    public async Task GamesFillTheTrayWithImagesAndAClickLaunchesTheGame()
    {
        string launched = null;
        Module.SystrayLaunchGame += (_, e) => launched = e.Id;

        await Module.SetSystrayGamesAsync(
        [
            new SystrayGame { Id = "g1", Name = "One", Cover = CoverFile("one.png", Color.Red) },
            new SystrayGame { Id = "g2", Name = "Two", Background = "#00f", Icon = CoverFile("icon.png", Color.White) }
        ]);

        var items = Tray.Items;
        // The booster item comes first, labelled "BOOST", even though the booster text was never
        // set in this test.
        Assert.Equal(["BOOST", "One", "Two"], items.Select(i => i.Text));
        // Each game image is 99x55, although the source PNGs are 8x8.
        Assert.All(items.Skip(1), i => Assert.Equal(new Size(99, 55), i.DisplayImage.Size));
        items[2].Click();
        // The launch is checked by polling rather than right after Click.
        await WaitUntil(() => launched == "g2");
    }

    [Fact]
    public async Task AtMostFourGamesAreKeptRenamedRedrawnOrRemoved()
    {
        // Six games are sent, but only the first four appear.
        var games = Enumerable.Range(1, 6)
            .Select(i => new SystrayGame { Id = $"g{i}", Name = $"Game {i}", Background = "#f00" }).ToArray();
        await Module.SetSystrayGamesAsync(games);
        var before = Tray.Items;
        Assert.Equal(["BOOST", "Game 1", "Game 2", "Game 3", "Game 4"], before.Select(i => i.Text));

        await Module.SetSystrayGamesAsync(
        [
            new SystrayGame { Id = "g1", Name = "Renamed", Background = "#f00" },
            games[1],
            new SystrayGame { Id = "g3", Name = "Game 3", Background = "#00f" }
        ]);

        var after = Tray.Items;
        // The booster and the first three game items keep their ids, so they are updated in place;
        // the fourth game's item is removed.
        Assert.Equal(before.Take(4).Select(i => i.Id), after.Select(i => i.Id));
        Assert.Equal(["BOOST", "Renamed", "Game 2", "Game 3"], after.Select(i => i.Text));
        // Game 2 is unchanged and stays red, while game 3's new blue background is redrawn.
        Assert.Equal(Color.Red.ToArgb(), Pixel(after[2]).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), Pixel(after[3]).ToArgb());
    }

    [Fact]
    public async Task CoverAndNameOfAGameAreChangedById()
    {
        await Module.SetSystrayGamesAsync([new SystrayGame { Id = "g1", Name = "Old", Background = "#f00" }]);

        await Module.SetSystrayGameNameAsync(new SystrayGame { Id = "g1", Name = "New" });
        // The name and cover updates are independent: the cover update carries no name, yet "New"
        // remains.
        await Module.SetSystrayGameCoverAsync(new SystrayGame { Id = "g1", Cover = CoverFile("c.png", Color.Lime) });

        Assert.Equal("New", Tray.Items[1].Text);
        Assert.Equal(Color.Lime.ToArgb(), Pixel(Tray.Items[1]).ToArgb());
    }

    [Fact]
    public async Task CoverComesFirstThenTheDownloadThenColourAndCentredIcon()
    {
        Covers["/green.png"] = (Png(Color.Lime), "image/png");
        Covers["/yellow"] = (YellowWebP, "image/webp");
        await Module.SetSystrayGamesAsync(
        [
            new SystrayGame { Id = "a", Name = "File", Cover = CoverFile("red.png", Color.Red), Background = "#00f" },
            new SystrayGame { Id = "b", Name = "Png", Cover = "http://covers.test/green.png", Background = "#00f" },
            new SystrayGame { Id = "c", Name = "WebP", Cover = "https://covers.test/yellow", Background = "#00f" },
            new SystrayGame { Id = "d", Name = "Icon", Background = "#00f", Icon = CoverFile("i.png", Color.White) }
        ]);

        var items = Tray.Items;
        // A local file cover is drawn at once, over the blue background.
        Assert.Equal(Color.Red.ToArgb(), Pixel(items[1]).ToArgb());
        // The http cover shows the background colour until the gate opens.
        Assert.Equal(Color.Blue.ToArgb(), Pixel(items[2]).ToArgb());
        await ServeCoversAsync(items[2], items[3]);
        Assert.Equal(Color.Lime.ToArgb(), Pixel(items[2]).ToArgb());
        // The WebP at "/yellow" has no file extension, so only its image/webp content type
        // identifies the format.
        Assert.Equal(Color.FromArgb(240, 200, 0).ToArgb(), Pixel(items[3]).ToArgb());
        Assert.Equal(Color.White.ToArgb(), Pixel(items[4]).ToArgb());
        // The centre shows the white icon, while x=25 still shows the blue background, so the icon
        // is smaller than the image and centred.
        Assert.Equal(Color.Blue.ToArgb(), Pixel(items[4], 25, 27).ToArgb());
    }

    [Fact]
    public async Task CoverServedWithoutContentTypeIsDrawn()
    {
        Covers["/plain"] = (Png(Color.Lime), null);

        await Module.SetSystrayGamesAsync([new SystrayGame { Id = "a", Name = "A", Cover = "http://covers.test/plain" }]);

        await ServeCoversAsync(Tray.Items[1]);
        Assert.Equal(Color.Lime.ToArgb(), Pixel(Tray.Items[1]).ToArgb());
    }

    [Fact]
    public async Task CoverFilesWebPIncludedAndIconsAtPathsWithSpacesAreDrawn()
    {
        // Tests an upper-case ".WEBP" extension and a space in the folder name together.
        string webp = Path.Combine(Folder, "my covers", "y.WEBP");
        Directory.CreateDirectory(Path.GetDirectoryName(webp));
        File.WriteAllBytes(webp, YellowWebP);

        await Module.SetSystrayGamesAsync(
        [
            new SystrayGame { Id = "a", Name = "A", Cover = new Uri(webp).AbsoluteUri },
            new SystrayGame { Id = "b", Name = "B", Icon = CoverFile("my icons/i.png", Color.White) }
        ]);

        Assert.Equal(Color.FromArgb(240, 200, 0).ToArgb(), Pixel(Tray.Items[1]).ToArgb());
        Assert.Equal(Color.White.ToArgb(), Pixel(Tray.Items[2]).ToArgb());
    }

    [Theory]
    [InlineData("#8a3", 255, 136, 170, 51)]
    [InlineData("#f0f0", 255, 0, 255, 0)]
    [InlineData("#2060c0", 255, 32, 96, 192)]
    [InlineData(" 802060c0", 128, 32, 96, 192)]
    [InlineData("#12345", 255, 0, 0, 0)]
    [InlineData("#12g", 255, 0, 0, 0)]
    public async Task BackgroundColourIsParsedOrBlack(string background, int a, int r, int g, int b)
    {
        await Module.SetSystrayGamesAsync([new SystrayGame { Id = "a", Name = "A", Background = background }]);

        var pixel = Pixel(Tray.Items[1]);
        Assert.Equal(a, pixel.A);
        // Allows the three channel differences to add up to at most 6.
        Assert.InRange(Math.Abs(pixel.R - r) + Math.Abs(pixel.G - g) + Math.Abs(pixel.B - b), 0, 6);
    }
}
