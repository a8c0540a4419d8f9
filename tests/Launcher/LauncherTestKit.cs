using Xunit;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Jaldeno.Tests.Launcher.LauncherTestKit))]

namespace Jaldeno.Tests.Launcher;

[CollectionDefinition("Launcher", DisableParallelization = true)]
public class LauncherCollection { }

// Static files on 127.0.0.1, with or without HTTP Range; every request is recorded.
public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public bool HonourRange { get; set; } = true;
    public ConcurrentQueue<string> Requests { get; } = new();
    public int Port { get; }

    public StubServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public string Url(string name) => $"http://127.0.0.1:{Port}/{name}";

    public StubServer Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var range = ctx.Request.Headers["Range"];
                Requests.Enqueue(ctx.Request.Url.AbsolutePath + (range is null ? "" : " " + range));
                using var res = ctx.Response;
                if (!Files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out var body)) { res.StatusCode = 404; continue; }
                long from = 0;
                if (HonourRange && range is not null && range.StartsWith("bytes=")) from = long.Parse(range[6..].TrimEnd('-'));
                if (from > 0)
                {
                    res.StatusCode = 206;
                    res.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
                }
                res.ContentLength64 = body.Length - from;
                try { await res.OutputStream.WriteAsync(body.AsMemory((int)from)); } catch { }
            }
        });
        return this;
    }

    public void Dispose() => _listener.Close();
}

public static class LauncherTestKit
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<CyriLin.App>().UseSkia().WithInterFont().With(new Avalonia.Media.FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
           .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static readonly string CdnDir = FindCdn();

    private static string FindCdn()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "cdn"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, "stubs", "cdn");
    }

    // A fresh LocalApplicationData (so a fresh install root) for each test.
    public static string NewHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "cyrilin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return Path.Combine(home, "Jaldeno");
    }

    // The stand-in CDN on a free port: its config (countdowns moved around today, then `edit`), images and zip.
    public static StubServer Cdn(Action<JsonNode> edit = null, bool start = true)
    {
        var server = new StubServer();
        foreach (var file in Directory.GetFiles(CdnDir))
            server.Files[Path.GetFileName(file)] = File.ReadAllBytes(file);
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(CdnDir, "launcher-config.json")).Replace("127.0.0.1:8765", "127.0.0.1:" + server.Port));
        config["Slides"][0]["CountdownTo"] = DateTimeOffset.UtcNow.AddDays(2).ToString("o");
        config["Slides"][1]["CountdownTo"] = DateTimeOffset.UtcNow.AddDays(-2).ToString("o");
        edit?.Invoke(config);
        server.Files["launcher-config.json"] = System.Text.Encoding.UTF8.GetBytes(config.ToJsonString());
        Environment.SetEnvironmentVariable("CYRILIN_CONFIG_URL", server.Url("launcher-config.json"));
        return start ? server.Start() : server;
    }

    // A stand-in xdg-open first on PATH: what the launcher opens is appended to the returned file.
    public static string CaptureOpened()
    {
        var dir = Directory.CreateTempSubdirectory("cyrilin-open").FullName;
        var log = Path.Combine(dir, "opened.txt");
        var script = Path.Combine(dir, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    // Runs the UI thread's loop (jobs and timers) until `done` holds.
    public static void WaitFor(Func<bool> done, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
            using var slice = new CancellationTokenSource(10);
            Dispatcher.UIThread.MainLoop(slice.Token);
        }
    }
}
