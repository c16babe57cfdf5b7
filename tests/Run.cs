/*
 * Runs the built program as a child process and gathers its standard output and standard error as
 * they arrive, so tests can wait for the address it prints or check the message of a refusal. Each
 * Run owns one process, and disposing it kills that process and everything it started. The static
 * helpers send requests through one shared client, make temporary folders and fill them with
 * files.
 */
namespace MauiWebRunner.Cli.Tests;

using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>mauiwebrunner run as a user runs it: a child process whose working folder is also its HOME.</summary>
sealed class Run : IDisposable {

    /// <summary>
    /// Found by walking up from the test binaries to the first folder that holds a stubs folder; if
    /// there is none, the type fails to load.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    static readonly HttpClient Http = new();

    readonly Process process;
    readonly StringBuilder output = new(), errors = new();

    /// <summary>Starts the program with <paramref name="args"/> split at spaces, SITE standing for stubs/site.</summary>
    public Run(string dir, string args) {
        var start = new ProcessStartInfo("dotnet") {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mauiwebrunner.dll"));
        foreach (string arg in args.Replace("SITE", Path.Combine(Stubs, "site")).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            start.ArgumentList.Add(arg);
        // With HOME set to the working folder, whatever the program reads or writes under the
        // user's home stays inside the test's folder.
        start.Environment["HOME"] = dir;
        process = new Process { StartInfo = start };
        // These handlers run on other threads, so every write and every read of a buffer takes its
        // lock.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Errors { get { lock (errors) return errors.ToString(); } }

    /// <summary>The address the program prints once it serves, and the package that address names.</summary>
    public async Task<(Uri Root, string Package)> ServingAsync() {
        // Polls every 100 ms for up to two minutes, scanning all output gathered so far each time.
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromMinutes(2); await Task.Delay(100)) {
            Match url;
            lock (output) url = Regex.Match(output.ToString(), @"(http://127\.0\.0\.1:\d+/)\?package=(\S+)");
            if (url.Success)
                return (new Uri(url.Groups[1].Value), Uri.UnescapeDataString(url.Groups[2].Value));
            // If the program has ended without printing an address, the test fails at once with
            // its errors.
            Assert.False(process.HasExited, $"mauiwebrunner exited: {Errors}");
        }
        throw new TimeoutException("mauiwebrunner printed no address.");
    }

    /// <summary>Runs the program to its end, which must be a refusal: exit code 1 and the message.</summary>
    public static async Task AssertRefusesAsync(string dir, string args, string message) {
        using var run = new Run(dir, args);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // After two minutes the wait throws instead of returning.
        await run.process.WaitForExitAsync(timeout.Token);
        Assert.Equal(1, run.process.ExitCode);
        Assert.Contains(message, run.Errors);
    }

    public static Task<HttpResponseMessage> GetAsync(Uri root, string path) => Http.GetAsync(new Uri(root, path));

    public static async Task<byte[]> BytesAsync(Uri root, string path) =>
        await (await GetAsync(root, path)).EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();

    public static string NewFolder() => Directory.CreateTempSubdirectory("mauiwebrunner-test").FullName;

    /// <summary>Writes each file, its folders too, holding its own name.</summary>
    public static void Files(string dir, params string[] names) {
        foreach (string name in names) {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, name);
        }
    }

    static string FindStubs() {
        // Path.GetDirectoryName returns null above the file system root, which ends the search.
        for (string? dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(Path.Combine(dir, "stubs")))
                return Path.Combine(dir, "stubs");
        throw new DirectoryNotFoundException("No stubs/ above the tests.");
    }

    public void Dispose() {
        // Kills the whole tree so nothing the program started outlives the test, then waits for
        // the exit before disposing.
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
        process.Dispose();
    }
}
