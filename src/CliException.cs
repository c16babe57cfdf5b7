namespace MauiWebRunner.Cli;

/// <summary>A problem the user can act on: the start prints its message, with no stack trace, and exits 1.</summary>
sealed class CliException(string message) : Exception(message);
