using AlriMex.Core.Model;

namespace AlriMex.Recorder.Mobile;

/// <summary>
/// StepCount is the number of steps at the moment the snapshot was taken.
/// </summary>
public sealed record MobileSnapshot(string ScreenshotPngBase64, int Width, int Height, string Activity, int StepCount);

/// <summary>
/// Checked stays null when the element cannot be checked.
/// </summary>
public sealed record MobileElementInfo(string Description, string ElementType, bool Editable, bool Checkable, bool? Checked, string Text, List<LocatorCandidate> Candidates);
