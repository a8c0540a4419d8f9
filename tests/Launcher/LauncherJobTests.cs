using Xunit;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyriLin.Services;
using CyriLin.ViewModels;
using CyriLin.Views;
using static Jaldeno.Tests.Launcher.LauncherTestKit;

namespace Jaldeno.Tests.Launcher;

// The launcher's jobs, through MainWindow and MainViewModel as App joins them, against the stand-in CDN.
[Collection("Launcher")]
public class LauncherJobTests
{
    private static MainViewModel Loaded()
    {
        var vm = new MainViewModel();
        WaitFor(() => vm.State != LauncherState.Loading && vm.SlideDots.Count > 0);
        return vm;
    }

    private static MainWindow Open(MainViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        return window;
    }

    // What the window shows: the text of every visible TextBlock.
    private static List<string> Texts(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text).ToList();
    }

    [AvaloniaFact]
    public void Start_ShowsOfflineThenTheMainViewOnRetry()
    {
        NewHome();
        using var cdn = Cdn(start: false);
        var vm = new MainViewModel();
        Assert.Equal(LauncherState.Loading, vm.State);
        var window = Open(vm);
        WaitFor(() => vm.State == LauncherState.Offline);
        Assert.Contains(Localization.Get("fr", "offline"), Texts(window));

        cdn.Start();
        vm.RetryCommand.Execute(null);
        WaitFor(() => vm.State == LauncherState.NeedsInstall && vm.SlideDots.Count > 0);
        var texts = Texts(window);
        Assert.Contains("Install", texts);
        Assert.Contains("v0.10.4", texts);
        Assert.DoesNotContain(Localization.Get("fr", "offline"), texts);
    }

    [AvaloniaFact]
    public void Language_ChosenInTheComboRerendersRightToLeftAndIsKept()
    {
        var root = NewHome();
        using var cdn = Cdn();
        var vm = Loaded();
        var window = Open(vm);
        Assert.Equal(new[] { "Français", "English", "العربية", "Español" }, vm.Languages.Select(l => l.Name));

        window.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = vm.Languages[2];
        Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);
        var texts = Texts(window);
        Assert.Contains("تثبيت", texts);
        Assert.Contains("بطولة الشتاء", texts);
        Assert.Contains("ملاحظات التحديث", texts);
        Assert.Contains("\"ar\"", File.ReadAllText(Path.Combine(root, "settings.json")));

        Assert.Equal("ar", Loaded().SelectedLanguage);
    }

    [AvaloniaFact]
    public void Slides_OnlyLiveOnesThroughTheCacheWithCountdownEndTextAndLink()
    {
        var root = NewHome();
        using var cdn = Cdn();
        var opened = CaptureOpened();
        var vm = Loaded();
        var window = Open(vm);
        Assert.Equal(3, vm.SlideDots.Count);
        Assert.Equal(3, Directory.GetFiles(Path.Combine(root, "slides")).Length);
        Assert.DoesNotContain(cdn.Requests, r => r.Contains("slide-old"));

        var texts = Texts(window);
        Assert.Contains("Winter tournament", texts);
        Assert.Contains("DAYS", texts);
        Assert.Equal(Brushes.White, vm.SlideTagForeground);
        var seconds = vm.CountdownCells[3].Value;
        WaitFor(() => vm.CountdownCells[3].Value != seconds, 5);

        vm.NextSlideCommand.Execute(null);
        WaitFor(() => vm.SlideTitle == "Season 2 begins");
        Assert.Contains("It's live!", Texts(window));
        Assert.False(vm.CountdownVisible);
        Assert.NotEqual(Brushes.White, vm.SlideTagForeground);

        vm.SlideDots[2].Select.Execute(null);
        WaitFor(() => vm.SlideTitle == "The new champions");
        Assert.Contains("Read the article", Texts(window));
        vm.OpenSlideLinkCommand.Execute(null);
        WaitFor(() => File.Exists(opened));
        Assert.Equal("https://studio-site.example/news/season-2?lang=en", File.ReadAllText(opened).Trim());
    }

    [AvaloniaFact]
    public void PatchNotesAndServerMessage_InTheSavedLanguage()
    {
        var root = NewHome();
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "settings.json"), "{\"Language\":\"fr\"}");
        using var cdn = Cdn();
        var texts = Texts(Open(Loaded()));
        Assert.Contains("Notes de mise à jour", texts);
        Assert.Contains("v0.10.4  —  2026-12-01", texts);
        Assert.Contains("• Nouvelle carte : Map_TD", texts);
        Assert.Contains("Maintenance du serveur jeudi de 9 h à 10 h.", texts);
    }

    [AvaloniaFact]
    public void Install_DownloadsChecksExtractsThenANewerVersionAsksForUpdate()
    {
        var root = NewHome();
        using var cdn = Cdn();
        var vm = Loaded();
        var window = Open(vm);
        var progress = new List<double>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Progress)) progress.Add(vm.Progress); };
        vm.PlayUpdateCommand.Execute(null);
        Assert.Equal(LauncherState.Working, vm.State);
        WaitFor(() => vm.State == LauncherState.ReadyToPlay);
        Assert.Contains(1d, progress);
        Assert.Equal("0.10.4", File.ReadAllText(Path.Combine(root, "version.txt")));
        Assert.True(File.Exists(Path.Combine(root, "game", "Jaldeno.exe")));
        Assert.Contains("Play", Texts(window));

        using var newer = Cdn(c => { c["GameVersion"] = "0.10.5"; c["GameChecksumSha256"] = new string('0', 64); });
        vm = Loaded();
        Assert.Equal(LauncherState.NeedsUpdate, vm.State);
        Assert.Equal("Update", vm.PrimaryButtonText);
        vm.PlayUpdateCommand.Execute(null);
        WaitFor(() => vm.State == LauncherState.NeedsUpdate);
        Assert.StartsWith("Update failed", vm.StatusText);
        Assert.Equal("0.10.4", File.ReadAllText(Path.Combine(root, "version.txt")));
    }

    [AvaloniaFact]
    public void Play_StartsTheInstalledGameOrSaysItCannot()
    {
        var root = NewHome();
        using var cdn = Cdn();
        var vm = Loaded();
        vm.PlayUpdateCommand.Execute(null);
        WaitFor(() => vm.State == LauncherState.ReadyToPlay);
        var exe = Path.Combine(root, "game", "Jaldeno.exe");
        File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
        vm.PlayUpdateCommand.Execute(null);
        WaitFor(() => File.Exists(Path.Combine(root, "game", "last-start.txt")));

        File.Delete(exe);
        vm.PlayUpdateCommand.Execute(null);
        Assert.StartsWith("Could not launch the game", vm.StatusText);
    }

    [AvaloniaFact]
    public void LauncherTooOld_ShowsTheBannerAndOpensTheDownload()
    {
        NewHome();
        using var cdn = Cdn(c => c["MinLauncherVersion"] = "1.3.4");
        var opened = CaptureOpened();
        var vm = Loaded();
        var texts = Texts(Open(vm));
        Assert.Equal(LauncherState.LauncherTooOld, vm.State);
        Assert.Contains("Launcher update", texts);
        Assert.Contains("Launcher 1.4 is out: download it to play again.", texts);
        Assert.DoesNotContain("Install", texts);
        vm.DownloadLauncherCommand.Execute(null);
        WaitFor(() => File.Exists(opened));
        Assert.Equal("https://studio-site.example/download", File.ReadAllText(opened).Trim());
    }
}
