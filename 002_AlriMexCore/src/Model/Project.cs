using System.Text.Json.Serialization;

namespace AlriMex.Core.Model;

/// <summary>A recorded application: its environments, workflows and generation settings (project.json).</summary>
public sealed class Project {
  public int SchemaVersion { get; set; } = 1;
  public string Id { get; set; } = "";
  public string Name { get; set; } = "";
  public DateTimeOffset UpdatedAt { get; set; }
  public List<EnvironmentConfig> Environments { get; set; } = [];
  public List<Workflow> Workflows { get; set; } = [];
  public GenerationSettings Generation { get; set; } = new();
  /// <summary>Null for web projects.</summary>
  public MobileAppConfig? Mobile { get; set; }

  [JsonIgnore] public bool IsMobile => Mobile is not null;

  /// <summary>The named environment; a null or empty name gives the first one.</summary>
  public EnvironmentConfig GetEnvironment(string? name) =>
    (string.IsNullOrEmpty(name) ? Environments.FirstOrDefault() : Environments.FirstOrDefault(e => e.Name == name))
    ?? throw new ArgumentException(string.IsNullOrEmpty(name) ? $"Project '{Id}' has no environment." : $"Unknown environment '{name}'.");
}

public sealed class EnvironmentConfig {
  public string Name { get; set; } = "qa";
  public string BaseUrl { get; set; } = "";
  public string StartPath { get; set; } = "/";
  public string? Proxy { get; set; }
  public bool IgnoreCertificateErrors { get; set; }
  [JsonIgnore] public string StartUrl => BaseUrl.TrimEnd('/') + "/" + StartPath.TrimStart('/');
}

public sealed class GenerationSettings {
  public List<string> Languages { get; set; } = ["csharp"];
  public List<string> Frameworks { get; set; } = ["selenium", "playwright"];
  public List<string> Browsers { get; set; } = ["chrome"];
  public string? RootNamespace { get; set; }
  public string TargetFramework { get; set; } = "net10.0";
  public Timeouts Timeouts { get; set; } = new();
}

public sealed class Timeouts {
  public int ActionMs { get; set; } = 10000;
  public int NavigationMs { get; set; } = 30000;
  public int AssertionMs { get; set; } = 5000;
  public int DownloadMs { get; set; } = 30000;
}

public sealed class MobileAppConfig {
  /// <summary>"ios" exactly selects iOS; anything else is Android.</summary>
  public string? Platform { get; set; } = "android";
  public string AppiumUrl { get; set; } = "http://127.0.0.1:4723";
  public string DeviceName { get; set; } = "emulator-5554";
  public string? PlatformVersion { get; set; }
  public string? AppPath { get; set; }
  public string? AppPackage { get; set; }
  public string? AppActivity { get; set; }
  public string? BundleId { get; set; }
  public bool FullReset { get; set; }
  public string AutomationName { get; set; } = "UiAutomator2";
}
