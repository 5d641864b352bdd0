using System.Text.Json;
using System.Text.Json.Serialization;
using AlriMex.Core.Model;

namespace AlriMex.Core;

/// <summary>The JSON form of the IR (project.json, catalogues, audit lines): camelCase, enums by name.</summary>
public static class IrJson {
  public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) {
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = { new JsonStringEnumConverter() },
  };

  /// <summary>No trailing newline; callers add one when writing a file.</summary>
  public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

  public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

  public static Project LoadProject(string path) =>
    Deserialize<Project>(File.ReadAllText(path)) ?? throw new InvalidDataException($"{path} holds no project.");

  /// <summary>Stamps UpdatedAt and creates the project folder, so a new project saves like an old one.</summary>
  public static void SaveProject(Project project, string path) {
    project.UpdatedAt = DateTimeOffset.UtcNow;
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    File.WriteAllText(path, Serialize(project) + "\n");
  }
}
