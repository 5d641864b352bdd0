using Microsoft.Playwright;

namespace AlriMex.Recorder;

/// <summary>Records a web workflow in a Playwright-driven browser.</summary>
public sealed class RecorderSession
{
    /// <summary>The iframe selectors leading to the frame, outermost first; empty for the main frame.</summary>
    public static Task<List<string>> FrameChainAsync(IFrame frame) => Task.FromResult(new List<string>());
}
