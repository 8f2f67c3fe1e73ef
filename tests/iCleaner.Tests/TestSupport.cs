using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Several tests point process-wide environment variables (TMPDIR, XDG_*) at their own folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iCleaner.Tests;

/// <summary>
/// A fresh folder for one test; the listed environment variables point into it until disposed.
/// </summary>
public sealed class TestFolder : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "icleaner-tests", Guid.NewGuid().ToString("N"));

    public TestFolder(params string[] environmentVariables)
    {
        Directory.CreateDirectory(Path);
        foreach (var name in environmentVariables)
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, Path);
        }
    }

    public string File(string relative, string content)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>
/// A loopback HTTP server that answers every request through the given handler and records the
/// paths it was asked for.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<string> Requests { get; } = new();
    public string BaseUrl { get; }

    public LoopbackServer(Func<HttpListenerRequest, (int Status, byte[] Body)> handler)
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                lock (Requests) Requests.Add(context.Request.Url!.AbsolutePath);
                var (status, body) = handler(context.Request);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    /// <summary>A loopback port nothing listens on once this returns.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
