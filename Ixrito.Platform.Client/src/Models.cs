/*
 * Declares immutable positional records for platform solutions, workspaces and solution files,
 * which compare by value rather than by reference.
 */
using System;
using System.Collections.Generic;

namespace Ixrito.Platform.Client
{
    public sealed record PlatformSolutionView(
        string Id,
        string Name,
        DateTime CreatedAt,
        DateTime UpdatedAt,
        string UpdatedBy);

    /// <summary>
    /// SolutionId and Apps may be omitted, in which case they stay null rather than empty.
    /// </summary>
    public sealed record WorkspaceView(
        string Slug,
        string Name,
        DateTime CreatedAt,
        string? SolutionId = null,
        IReadOnlyList<string>? Apps = null);

    public sealed record SolutionFileView(
        string Path,
        string Content,
        int Rev,
        DateTime UpdatedAt,
        string UpdatedBy);
}
