/*
 * Resolves the user's input to a single .apk or .ipa path. A ready package is returned as is, and
 * an .app directory is zipped into an .ipa. Anything else is treated as a project: its target
 * frameworks are read through `dotnet msbuild`, one Android or iOS head is picked, and `dotnet
 * build` is run. The output directory is then queried, and the newest package written there is
 * located. Every external command goes through RunAsync, and any user-facing failure surfaces as a
 * CliException.
 */
namespace MauiWebRunner.Cli;

using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

/// <summary>
/// Turns what the user pointed at into an .apk/.ipa: the package itself, the project
/// it's built from (running dotnet), or an .app to pack.
/// </summary>
static class PackageResolver {

    public static async Task<string> ResolveAsync(CliOptions options, CancellationToken ct) {
        string input = Path.GetFullPath(options.Input);
        string extension = Path.GetExtension(input).ToLowerInvariant();
        // The pattern binds as `extension is (".apk" or ".ipa")`, so both package types need an
        // existing file.
        if (File.Exists(input) && extension is ".apk" or ".ipa")
            return input;
        // An .app bundle is a directory, not a file, so it is checked with Directory.Exists.
        if (Directory.Exists(input) && extension == ".app")
            return ZipApp(input);
        if (File.Exists(input) && extension == ".aab")
            throw new CliException("An .aab can't run here: build a single .apk (the default for dotnet build).");

        // Anything that isn't a ready package, including a missing path, is handed to FindProject,
        // which reports what's wrong.
        return await BuildAsync(FindProject(input), options, ct);
    }

    static string FindProject(string input) {
        if (File.Exists(input) && input.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            return input;
        if (!Directory.Exists(input))
            throw new CliException($"Not found: {input}");
        // Only the directory itself is searched, not its subfolders.
        string[] projects = Directory.GetFiles(input, "*.csproj");
        return projects.Length switch {
            0 => throw new CliException($"No .csproj in {input}: point at the MAUI app's project, or at an .apk / .ipa."),
            1 => projects[0],
            _ => throw new CliException(
                $"Several projects in {input} ({string.Join(", ", projects.Select(Path.GetFileName))}): name the one to build.")
        };
    }

    static async Task<string> BuildAsync(string project, CliOptions options, CancellationToken ct) {
        Out.Step($"Project: {project}");
        string[] frameworks = await GetFrameworksAsync(project, ct);
        Head head = PickHead(frameworks, options);
        if (head.Platform == "ios" && !OperatingSystem.IsMacOS())
            throw new CliException("Building the iOS head needs a Mac with Xcode. " +
                "Build it there, or use the Android head (-p android).");

        List<string> args = head.Platform == "android"
            ? ["-p:RuntimeIdentifier=" + head.RuntimeIdentifier, "-p:EmbedAssembliesIntoApk=true",
               "-p:AndroidPackageFormats=apk"]
            : ["-p:RuntimeIdentifier=" + head.RuntimeIdentifier, "-p:EnableCodeSigning=false",
               "-p:PublishReadyToRunStripILBodies=false", "-p:EnableAssemblyILStripping=false"];

        Out.Step($"Building {head.Framework} ({options.Configuration})");
        // Taken before the build starts, so NewestBuilt can tell outputs written by this run from
        // older ones.
        DateTime started = DateTime.UtcNow;
        // The user's BuildArgs are appended after the defaults. With echo the build writes
        // straight to the console, so only the exit code is used.
        ProcessResult build = await RunAsync("dotnet",
            ["build", project, "-f", head.Framework, "-c", options.Configuration, .. args, .. options.BuildArgs],
            echo: true, ct);
        if (build.Code != 0)
            throw new CliException($"dotnet build failed (exit code {build.Code}): see the output above.");

        // The output directory is asked for only after the build, with the same framework,
        // configuration and RID that were used to build.
        string outDir = await GetOutDirAsync(project, head, options.Configuration, ct);
        return head.Platform == "android"
            ? FindApk(outDir, started)
            : ZipApp(FindApp(outDir, started));
    }

    /// <summary>The project's TargetFrameworks then TargetFramework, with duplicates removed.</summary>
    static async Task<string[]> GetFrameworksAsync(string project, CancellationToken ct) {
        // Two properties are requested, so MSBuild prints a JSON object with a Properties section
        // rather than a bare value.
        ProcessResult result = await RunAsync("dotnet",
            ["msbuild", project, "-getProperty:TargetFrameworks", "-getProperty:TargetFramework"],
            echo: false, ct);
        if (result.Code != 0)
            throw new CliException($"Couldn't read {Path.GetFileName(project)}'s target frameworks:{Environment.NewLine}" +
                $"{(result.Output + result.Errors).Trim()}");
        using var json = JsonDocument.Parse(result.Output);
        JsonElement properties = json.RootElement.GetProperty("Properties");
        // For example, "net9.0-android;net9.0-ios" plus an empty TargetFramework gives
        // "net9.0-android;net9.0-ios;". The split drops the empty tail, leaving two frameworks.
        return $"{properties.GetProperty("TargetFrameworks").GetString()};{properties.GetProperty("TargetFramework").GetString()}"
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct().ToArray();
    }

    /// <summary>The head to build: the named framework, or the newest one of the chosen
    /// platform (Android when the project has it and none was named).</summary>
    static Head PickHead(string[] frameworks, CliOptions options) {
        // Frameworks such as net9.0 or net9.0-maccatalyst map to null and are dropped by OfType.
        // Each head is built for arm64.
        var heads = frameworks
            .Select(f => f.Contains("-android", StringComparison.OrdinalIgnoreCase)
                ? new Head("android", f, "android-arm64")
                : f.Contains("-ios", StringComparison.OrdinalIgnoreCase)
                    ? new Head("ios", f, "ios-arm64")
                    : null)
            .OfType<Head>().ToList();
        if (heads.Count == 0)
            throw new CliException("No Android or iOS target in this project (it targets " + string.Join(", ", frameworks) +
                "): point at the MAUI app's project.");
        // A named framework takes precedence over any platform option.
        if (options.Framework is { } framework) {
            Head? named = heads.FirstOrDefault(h => string.Equals(h.Framework, framework, StringComparison.OrdinalIgnoreCase));
            return named ?? throw new CliException($"{framework} isn't an Android or iOS target of this project " +
                $"({string.Join(", ", heads.Select(h => h.Framework))}).");
        }
        string platform = options.Platform ?? (heads.Any(h => h.Platform == "android") ? "android" : "ios");
        // Numeric ordering makes net10.0-android rank above net9.0-android, where a plain ordinal
        // comparison would pick net9.0 because '9' sorts after '1'.
        Head? head = heads.Where(h => h.Platform == platform)
            .OrderByDescending(h => h.Framework, StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.NumericOrdering))
            .FirstOrDefault();
        return head ?? throw new CliException($"This project has no {platform} target " +
            $"({string.Join(", ", heads.Select(h => h.Framework))}).");
    }

    /// <summary>The output directory, asked of MSBuild, with <c>bin/&lt;Config&gt;/&lt;tfm&gt;</c>
    /// as the fallback.</summary>
    static async Task<string> GetOutDirAsync(string project, Head head, string configuration, CancellationToken ct) {
        // A single property is asked for, so the raw output is the value itself and is only
        // trimmed.
        ProcessResult result = await RunAsync("dotnet",
            ["msbuild", project, $"-p:TargetFramework={head.Framework}", $"-p:Configuration={configuration}",
             "-p:RuntimeIdentifier=" + head.RuntimeIdentifier, "-getProperty:OutDir"], echo: false, ct);
        string dir = result.Output.Trim();
        string full = Path.IsPathRooted(dir) ? dir : Path.Combine(Path.GetDirectoryName(project)!, dir);
        // The MSBuild answer is used only if the command succeeded, printed something, and the
        // resolved directory exists. Otherwise the conventional path is guessed.
        return result.Code == 0 && dir.Length > 0 && Directory.Exists(full)
            ? full
            : Path.Combine(Path.GetDirectoryName(project)!, "bin", configuration, head.Framework);
    }

    /// <summary>The newest built package, a <c>-Signed.apk</c> before any other .apk.</summary>
    static string FindApk(string outDir, DateTime builtAfter) {
        // Both searches cover all subfolders. If a build left both app.apk and app-Signed.apk, the
        // signed one wins even if the other is newer.
        string? apk = NewestBuilt(Directory.EnumerateFiles(outDir, "*-Signed.apk", SearchOption.AllDirectories)
            .Select(f => new FileInfo(f)), builtAfter)
            ?? NewestBuilt(Directory.EnumerateFiles(outDir, "*.apk", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f)), builtAfter);
        return apk ?? throw new CliException($"The build finished, but no .apk turned up in {outDir}.");
    }

    /// <summary>
    /// Bundles under an obj folder are skipped, so only the output copy of the .app is found.
    /// </summary>
    static string FindApp(string outDir, DateTime builtAfter) =>
        NewestBuilt(Directory.EnumerateDirectories(outDir, "*.app", SearchOption.AllDirectories)
            .Where(d => !d.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .Select(d => new DirectoryInfo(d)), builtAfter)
        ?? throw new CliException($"The build finished, but no .app turned up in {outDir}.");

    /// <summary>
    /// Returns null only when there are no candidates. A package older than builtAfter is still
    /// returned, with just a note that it is stale.
    /// </summary>
    static string? NewestBuilt(IEnumerable<FileSystemInfo> candidates, DateTime builtAfter) {
        FileSystemInfo? newest = candidates.OrderByDescending(c => c.LastWriteTimeUtc).FirstOrDefault();
        if (newest is not null && newest.LastWriteTimeUtc < builtAfter)
            Out.Info($"{newest.Name} is from an earlier build (the build was up to date).");
        return newest?.FullName;
    }

    /// <summary>The .app directory packed as a .ipa in the temp dir, leaving out its
    /// <c>Frameworks/</c> and <c>_CodeSignature/</c> folders.</summary>
    static string ZipApp(string appDir) {
        string name = Path.GetFileNameWithoutExtension(appDir);
        // Every .ipa goes into one shared mauiwebrunner folder in the temp directory, named after
        // the app, so a later run for the same app replaces the earlier file.
        string tempDir = Path.Combine(Path.GetTempPath(), "mauiwebrunner");
        Directory.CreateDirectory(tempDir);
        string ipa = Path.Combine(tempDir, $"{name}.ipa");
        // ZipArchiveMode.Create won't overwrite an existing file, so any .ipa left from an earlier
        // run is deleted first. File.Delete is a no-op when the file is absent.
        File.Delete(ipa);
        Out.Step($"Packing {Path.GetFileName(appDir)} as {Path.GetFileName(ipa)}");
        using ZipArchive zip = ZipFile.Open(ipa, ZipArchiveMode.Create);
        // Relative paths get forward slashes, so the prefix checks and the entry names behave the
        // same on Windows. Entries are rooted at Payload/<name>.app/, the layout an .ipa uses.
        foreach (string file in Directory.EnumerateFiles(appDir, "*", SearchOption.AllDirectories)
                     .Select(f => Path.GetRelativePath(appDir, f).Replace('\\', '/'))
                     .Where(f => !f.StartsWith("Frameworks/", StringComparison.Ordinal)
                                 && !f.StartsWith("_CodeSignature/", StringComparison.Ordinal)))
            zip.CreateEntryFromFile(Path.Combine(appDir, file), $"Payload/{name}.app/{file}", CompressionLevel.Fastest);
        // The archive is completed when the using declaration disposes it, at the end of this
        // method.
        return ipa;
    }

    static async Task<ProcessResult> RunAsync(string file, IEnumerable<string> arguments, bool echo, CancellationToken ct) {
        // With echo off, both streams are captured for the caller. With echo on, the child shares
        // this console and the captured strings stay empty.
        var start = new ProcessStartInfo(file) {
            RedirectStandardOutput = !echo, RedirectStandardError = !echo, UseShellExecute = false
        };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)
            ?? throw new CliException($"Couldn't start {file}: is the .NET SDK installed?");
        // Cancelling kills the whole process tree, so the builds and servers that dotnet spawns
        // don't outlive the command.
        await using CancellationTokenRegistration _ = ct.Register(() => process.Kill(entireProcessTree: true));
        // Both streams are read while the process runs, before waiting for exit. This stops a full
        // pipe from blocking the child.
        Task<string> output = echo ? Task.FromResult("") : process.StandardOutput.ReadToEndAsync(ct);
        Task<string> error = echo ? Task.FromResult("") : process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        return new ProcessResult(process.ExitCode, await output, await error);
    }

    sealed record Head(string Platform, string Framework, string RuntimeIdentifier);
    sealed record ProcessResult(int Code, string Output, string Errors);
}
