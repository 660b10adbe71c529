/*
 * Builds a throwaway game folder under a temp root, with files that exercise chunking and ignore
 * patterns, and points a Release env at an output folder under cdn. Cli runs the built CLI through
 * dotnet and captures its standard output. Serve exposes cdn over HTTP, and Dispose stops the
 * listener and deletes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Patcher.Core;

namespace Patcher.Tests;

/// <summary>
/// A temp folder with a game to publish, the publisher's output, and the CLI run as a user runs it.
/// </summary>
internal sealed class TestContent : IDisposable
{
    private readonly HttpListener _listener = new();

    public readonly string Root = Directory.CreateTempSubdirectory("patcher-").FullName;

    public string Game => Path.Combine(Root, "game");

    public string Output => Path.Combine(Root, "cdn", "App", "Release");

    public string Install => Path.Combine(Root, "install");

    /// <summary>
    /// A new config is built on each call. game.log and logs/today.txt each hit one of the ignore
    /// patterns.
    /// </summary>
    public PublisherConfig Config => new()
    {
        Environments = { ["Release"] = new PublisherEnvironment { Workfolder = Game, Output = Output } },
        RequiredExecutable = "nfsw.exe",
        Ignore = { "*.log", "logs/*" },
    };

    public TestContent()
    {
        Directory.CreateDirectory(Path.Combine(Game, "data"));
        Directory.CreateDirectory(Path.Combine(Game, "logs"));
        File.WriteAllText(Path.Combine(Game, "nfsw.exe"), "exe!");
        // Random bytes run one thousand past the chunk size, which gives exactly two chunks.
        File.WriteAllBytes(Path.Combine(Game, "data", "big.bin"), RandomNumberGenerator.GetBytes(PatchConstants.ChunkSize + 1000));
        File.WriteAllText(Path.Combine(Game, "data", "small.txt"), "small");
        File.WriteAllText(Path.Combine(Game, "game.log"), "log");
        File.WriteAllText(Path.Combine(Game, "logs", "today.txt"), "log");
    }

    public PublishResult Publish() => PublisherService.Publish("Release", Config);

    public static (int ExitCode, string Output) Cli(params string[] args)
    {
        var cli = Path.Combine(AppContext.BaseDirectory, "Patcher.Cli.dll");
        // Only standard output is redirected, so standard error goes straight to the test runner.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(cli);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full pipe can't stall the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>Serves <see cref="Root"/>/cdn on 127.0.0.1 as the CDN; returns the base URL.</summary>
    public string Serve()
    {
        // Binding to port 0 asks the OS for a free port, which is released again so HttpListener
        // can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(baseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // The URL path maps directly under Root/cdn, so a request for
                // /App/Release/manifest.json reads the published manifest.
                var file = Path.Combine(Root, "cdn", ctx.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    ctx.Response.OutputStream.Write(File.ReadAllBytes(file));
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }

                ctx.Response.Close();
            }
        });
        return baseUrl;
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Root, recursive: true);
    }
}
