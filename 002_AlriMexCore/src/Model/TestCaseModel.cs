using System.Text.Json.Serialization;

namespace AlriMex.Core.Model;

[JsonConverter(typeof(JsonStringEnumConverter<AssertionKind>))]
public enum AssertionKind {
  /// <summary>
  /// Values are serialized as their names, so renaming a member breaks stored JSON.
  /// </summary>
  Visible, Hidden, Enabled, Disabled, TextEquals, TextContains, ValueEquals, AttributeEquals,
  UrlEquals, UrlContains, TitleEquals, TitleContains, CountEquals, Checked
}

/// <summary>What to capture when. Default <see cref="OnFailure"/> minimizes storage (IR: frugal screenshots).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ScreenshotPolicy>))]
public enum ScreenshotPolicy { OnFailure, Always, Never }

/// <summary>Data classification, propagated per step and declared per value slot (IR: sensitive data).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Sensitivity>))]
public enum Sensitivity { None, Pii, Secret }

[JsonConverter(typeof(JsonStringEnumConverter<StepAction>))]
public enum StepAction {
  /// <summary>
  /// Values are written as names rather than numbers, so reordering is harmless but renaming is
  /// not.
  /// </summary>
  Navigate, Click, DoubleClick, RightClick, Hover, Fill, Press, Check, Uncheck, Select,
  Upload, Download, AcceptDialog, DismissDialog, SwitchPage, ClosePage, GoBack, GoForward,
  Reload, Scroll, Assert, LongPress, Swipe, HideKeyboard, SwitchContext,
  /// <summary>A catalogue pseudo-step: an element seen by a scan, used only for the locator data.</summary>
  Observe
}

/// <summary>
/// Healed counts as its own outcome, separate from Passed.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StepStatus>))]
public enum StepStatus { Passed, Failed, Skipped, Healed }
