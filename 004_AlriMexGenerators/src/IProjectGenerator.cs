namespace AlriMex.Generators;

/// <summary>Output target of a project template: language × automation framework.</summary>
public interface IProjectGenerator
{
    string Language { get; }
    string Framework { get; }
    string Id { get; }
    string TemplateVersion { get; }

    /// <summary>
    /// Returns every file of the generated project for one request.
    /// </summary>
    IReadOnlyList<GeneratedFile> Generate(GenerationRequest request);

    (string Program, string[] Args)? BuildCommand { get; }
}
