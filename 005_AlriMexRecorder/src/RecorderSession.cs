using Microsoft.Playwright;
using AlriMex.Core.Model;

namespace AlriMex.Recorder;

/// <summary>Records a web workflow in a Playwright-driven browser.</summary>
public sealed class RecorderSession : IAsyncDisposable
{
    /// <summary>The iframe selectors leading to the frame, outermost first; empty for the main frame.</summary>
    public static Task<List<string>> FrameChainAsync(IFrame frame) => Task.FromResult(new List<string>());

    /// <summary>Opens the browser on the environment's start page and records into the workflow.</summary>
    public static Task<RecorderSession> StartAsync(Project project, Workflow workflow, string? environmentName = null,
        string browser = "chrome", bool headless = false) => throw new NotImplementedException();

    public Workflow Workflow => throw new NotImplementedException();

    /// <summary>Copies of the steps and notices recorded so far.</summary>
    public (List<TestStep> Steps, List<string> Notices) Snapshot() => throw new NotImplementedException();

    /// <summary>Closes the browser, renumbers and hands the workflow back.</summary>
    public Task<Workflow> StopAsync() => throw new NotImplementedException();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
