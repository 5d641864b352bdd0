/*
 * Carries the project, workflow, timestamp and product version into generation.
 */
using AlriMex.Core.Model;

namespace AlriMex.Generators;

public sealed record GenerationRequest(
    Project Project,
    Workflow Workflow,
    DateTimeOffset GeneratedAt,
    string ProductVersion);
