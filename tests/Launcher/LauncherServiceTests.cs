using Xunit;
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using CyriLin.Services;
using CyriLin.ViewModels;
using static Jaldeno.Tests.Launcher.LauncherTestKit;

namespace Jaldeno.Tests.Launcher;

[Collection("Launcher")]
public class LauncherServiceTests
{
    private static readonly byte[] GameZip = File.ReadAllBytes(Path.Combine(CdnDir, "Jaldeno-0.10.4.zip"));
    private static readonly string GameSha = Convert.ToHexString(SHA256.HashData(GameZip));

    [Theory]
    [InlineData(true, true, "/game.zip bytes=100-")]
    [InlineData(false, true, "/game.zip bytes=100-")]
    [InlineData(true, false, "/game.zip")]
    public async Task UpdateAsync_ResumesOnlyItsOwnPartialDownload(bool honourRange, bool sameUrl, string request)
    {
        var root = NewHome();
        using var server = new StubServer { HonourRange = honourRange }.Start();
        server.Files["game.zip"] = GameZip;
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "download.part"), sameUrl ? GameZip[..100] : new byte[100]);
        File.WriteAllText(Path.Combine(root, "download.part.url"), sameUrl ? server.Url("game.zip") : server.Url("old.zip"));

        await new InstallManager().UpdateAsync(server.Url("game.zip"), GameSha, new Progress<(string, double)>(), CancellationToken.None);

        Assert.Equal(new[] { request }, server.Requests);
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(root, "game", "Jaldeno.exe")));
        Assert.Equal(new[] { "game" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task UpdateAsync_ChecksumMismatchKeepsTheInstalledGameAndDropsTheDownload()
    {
        var root = NewHome();
        using var server = new StubServer().Start();
        server.Files["game.zip"] = GameZip;
        Directory.CreateDirectory(Path.Combine(root, "game"));
        File.WriteAllText(Path.Combine(root, "game", "Jaldeno.exe"), "old");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new InstallManager().UpdateAsync(server.Url("game.zip"), new string('0', 64), new Progress<(string, double)>(), CancellationToken.None));

        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "game", "Jaldeno.exe")));
        Assert.Empty(Directory.GetFiles(root));
    }

    [Fact]
    public void Settings_RoundTripAndFirstStart()
    {
        NewHome();
        Assert.False(LauncherSettings.Load().ExistedOnDisk);
        new LauncherSettings { Language = "ar" }.Save();
        var loaded = LauncherSettings.Load();
        Assert.True(loaded.ExistedOnDisk);
        Assert.Equal("ar", loaded.Language);
        File.WriteAllText(LauncherConstants.SettingsFile, "{broken");
        Assert.False(LauncherSettings.Load().ExistedOnDisk);
    }

    [Theory]
    [InlineData("fr-CA", "play", "Jouer")]
    [InlineData("zz", "play", "Play")]
    [InlineData(null, "retry", "Retry")]
    [InlineData("ar", "learnMore", "اعرف المزيد")]
    [InlineData("ar", "noSuchKey", "noSuchKey")]
    public void Localization_FallsBackToBaseLanguageThenEnglishThenTheKey(string lang, string key, string expected)
        => Assert.Equal(expected, Localization.Get(lang, key));

    [Theory]
    [InlineData("pt-BR", 0, "DIAS")]
    [InlineData("zz", 3, "SEC")]
    [InlineData("fr", 4, "")]
    public void Localization_CountdownUnitFallsBack(string lang, int index, string expected)
        => Assert.Equal(expected, Localization.CountdownUnit(lang, index));

    [Theory]
    [InlineData("https://studio-site.example/news", "fr", "https://studio-site.example/news?lang=fr")]
    [InlineData("https://www.studio-site.example/a?x=1", "pt-BR", "https://www.studio-site.example/a?x=1&lang=pt")]
    [InlineData("https://studio-site.example/a?x=1&LANG=de", "fr", "https://studio-site.example/a?x=1&LANG=de")]
    [InlineData("https://notstudio-site.example/a", "fr", "https://notstudio-site.example/a")]
    public void WithSiteLanguage_OnlyOnTheStudioSiteAndNeverOverTheLinksOwn(string url, string lang, string expected)
        => Assert.Equal(expected, MainViewModel.WithSiteLanguage(url, lang));

    [AvaloniaFact]
    public void SlideImageCache_ReadsBackFromDiskAndPrunesUnusedImages()
    {
        var root = NewHome();
        using var server = new StubServer().Start();
        Environment.SetEnvironmentVariable("CYRILIN_CONFIG_URL", server.Url("launcher-config.json"));
        server.Files["a.png"] = server.Files["b.png"] = File.ReadAllBytes(Path.Combine(CdnDir, "slide-news.png"));
        Assert.NotNull(Get(server.Url("a.png")));
        Assert.NotNull(Get(server.Url("a.png")));
        Assert.NotNull(Get(server.Url("b.png")));
        Assert.Equal(new[] { "/a.png", "/b.png" }, server.Requests);

        SlideImageCache.Prune(new[] { server.Url("b.png") });
        Assert.Single(Directory.GetFiles(Path.Combine(root, "slides")));
        Assert.NotNull(Get(server.Url("a.png")));
        Assert.Equal(3, server.Requests.Count);
    }

    [Fact]
    public async Task SlideImageCache_PlainHttpOnlyWithTheConfigOverride()
    {
        NewHome();
        using var server = new StubServer().Start();
        Environment.SetEnvironmentVariable("CYRILIN_CONFIG_URL", null);
        Assert.Null(await SlideImageCache.GetAsync(server.Url("a.png")));
        Assert.Empty(server.Requests);
    }

    private static Avalonia.Media.Imaging.Bitmap Get(string url)
    {
        var task = SlideImageCache.GetAsync(url);
        WaitFor(() => task.IsCompleted);
        return task.Result;
    }
}
