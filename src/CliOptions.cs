/*
 * Turns the argument array into a CliOptions in one pass: a single bare argument is the input,
 * each known option takes the next argument as its value, and everything after the first "--" goes
 * to the build. Every problem throws CliException with its message, most with the usage text.
 */
namespace MauiWebRunner.Cli;

/// <summary>The command line: what to run, the site to serve it with, and how to build a project.</summary>
sealed record CliOptions(string Input, string Site, string? Platform, string? Framework, string Configuration,
    string[] BuildArgs) {

    const string Usage = "mauiwebrunner [input] --site <dist folder | URL> [-p|--platform android|ios] " +
        "[-f|--framework TFM] [-c|--configuration NAME] [-- extra dotnet build arguments]";

    public static CliOptions Parse(string[] args) {
        string? input = null, site = null, platform = null, framework = null;
        string configuration = "Debug";
        int i = 0;
        // Everything after "--" is handed to dotnet build as it is.
        for (; i < args.Length && args[i] != "--"; i++) {
            string arg = args[i];
            if (!arg.StartsWith('-')) {
                input = input is null ? arg : throw new CliException($"Unexpected argument {arg}. Usage: {Usage}");
                continue;
            }
            if (arg is not ("--site" or "-p" or "--platform" or "-f" or "--framework" or "-c" or "--configuration"))
                throw new CliException($"Unknown option {arg}. Usage: {Usage}");
            // A value can't start with '-', so "--site --" or "--site -x" is refused as missing a
            // value.
            if (i + 1 == args.Length || args[i + 1].StartsWith('-'))
                throw new CliException($"{arg} needs a value. Usage: {Usage}");
            string value = args[++i];
            switch (arg) {
                case "--site":
                    site = value;
                    break;
                case "-p" or "--platform":
                    // Lowercased before the check, so "-p IOS" is stored as "ios"; a repeated
                    // option keeps its last value.
                    platform = value.ToLowerInvariant();
                    if (platform is not ("android" or "ios"))
                        throw new CliException($"{arg} takes android or ios, not {value}.");
                    break;
                case "-f" or "--framework":
                    framework = value;
                    break;
                default:
                    configuration = value;
                    break;
            }
        }
        // With "--" at index 2 of four arguments the build gets args[3..]; with no "--", i equals
        // args.Length and Math.Min gives an empty slice. A missing --site is reported only after
        // the whole loop has passed.
        return new CliOptions(input ?? ".", site ?? throw new CliException($"--site is required. Usage: {Usage}"),
            platform, framework, configuration, args[Math.Min(i + 1, args.Length)..]);
    }
}
