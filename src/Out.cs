namespace MauiWebRunner.Cli;

/// <summary>What the program tells the user: progress on standard output, problems on standard error.</summary>
static class Out {

    public static void Step(string message) => Console.WriteLine($"> {message}");

    public static void Info(string message) => Console.WriteLine($"  {message}");

    public static void Warn(string message) => Console.Error.WriteLine($"warning: {message}");

    public static void Error(string message) => Console.Error.WriteLine($"error: {message}");
}
