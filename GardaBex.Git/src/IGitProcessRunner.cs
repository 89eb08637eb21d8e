/*
 * Abstracts running git in a working directory with an argument list and optional environment
 * variables, yielding a GitResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GardaBex.Git;

public interface IGitProcessRunner
{
    Task<GitResult> RunAsync(
        String workingDirectory,
        IReadOnlyList<String> arguments,
        IReadOnlyDictionary<String, String>? environmentVariables = null,
        CancellationToken ct = default);
}
