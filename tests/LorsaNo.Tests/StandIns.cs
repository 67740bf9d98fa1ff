using System.Net;
using System.Net.Http.Json;
using OpenAiStandIn;

// The tests share one LORMETO stand-in and the OPENAI_API_KEY variable: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorsaNo.Tests;

/// <summary>The stand-ins from stubs/: the LORMETO API on a free loopback port, and the OpenAI handler.</summary>
internal static class StandIns
{
    /// <summary>
    /// One server for the whole test run, started on first use and never stopped.
    /// </summary>
    private static readonly Lazy<string> _api = new(() =>
    {
        // Port 0 lets the OS pick a free port. app.Urls gives the one it actually chose once the
        // server has started.
        var app = LormetoApi.Program.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    public static string ApiUrl => _api.Value;

    public static HttpClient OpenAi() => new(new OpenAiStandInHandler());

    /// <summary>A new temp folder holding the given files (path relative to it, text).</summary>
    public static string Repo(params (string Path, string Text)[] files)
    {
        // A unique folder for each call, so tests never see each other's files. It is not deleted
        // afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "lorsano-" + Guid.NewGuid().ToString("N"));
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(dir, path);
            // Creates the parent folders that nested paths like src/A.cs need.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return dir;
    }
}

/// <summary>Tests that call the OpenAI services: each starts with a key set, as the app's user has.</summary>
public abstract class WithOpenAiKey
{
    /// <summary>
    /// The variable is process-wide. One test clears it, which is why the assembly turns off
    /// parallel runs.
    /// </summary>
    protected WithOpenAiKey() => Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
}

/// <summary>A test's own OpenAI answer: each call gives the next content (the last one repeats).</summary>
internal sealed class ScriptedHandler(HttpStatusCode status, params string[] contents) : HttpMessageHandler
{
    public ScriptedHandler(params string[] contents) : this(HttpStatusCode.OK, contents) { }

    public int Calls { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The index stops at the last content. With two contents, a third call gives the second
        // again.
        var content = contents[Math.Min(Calls++, contents.Length - 1)];
        return Task.FromResult(new HttpResponseMessage(status)
        {
            Content = status == HttpStatusCode.OK
                ? JsonContent.Create(new { choices = new[] { new { message = new { content } } } })
                : new StringContent(content)
        });
    }
}
