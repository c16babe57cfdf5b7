/*
 * Checks project builds end to end: a copied stub MAUI project is built, and the served package
 * must match the APK under bin byte for byte. Projects whose targets can't give the asked-for
 * Android or iOS head are refused with a fixed message.
 */
namespace MauiWebRunner.Cli.Tests;

/// <summary>Job 3 of shared/JOBS.md: a MAUI project, here stubs/MauiApp, built and its package served.</summary>
public class ProjectTests {

    /// <summary>
    /// The expected paths show the defaults, Debug and net10.0-android, and that arguments after
    /// "--" reach the build: setting ApplicationId renames the APK.
    /// </summary>
    [Theory]
    [InlineData("", "Debug/net10.0-android/android-arm64/com.example.mauiapp-Signed.apk")]
    [InlineData("-f net9.0-android", "Debug/net9.0-android/android-arm64/com.example.mauiapp-Signed.apk")]
    [InlineData("-c Release -- -p:ApplicationId=com.example.other", "Release/net10.0-android/android-arm64/com.example.other-Signed.apk")]
    public async Task BuildsTheProjectInTheCurrentFolderAndServesItsApk(string args, string apk) {
        string dir = Run.NewFolder();
        foreach (string file in new[] { "MauiApp.csproj", "Resources/placeholder.txt" }) {
            // Resources must exist before File.Copy, which does not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.Copy(Path.Combine(Run.Stubs, "MauiApp", file), Path.Combine(dir, file));
        }
        using var run = new Run(dir, $"--site SITE {args}");
        var (root, package) = await run.ServingAsync();
        string built = Path.Combine(dir, "bin", apk);
        Assert.Equal(Path.GetFileName(built), package);
        Assert.Equal(File.ReadAllBytes(built), await Run.BytesAsync(root, package));
    }

    [Theory]
    [InlineData("net9.0-android;net10.0-android;net10.0-ios", "-p ios", "Building the iOS head needs a Mac")]
    [InlineData("net10.0", "", "No Android or iOS target in this project (it targets net10.0)")]
    [InlineData("net10.0-android;net10.0-ios", "-f net8.0-android", "net8.0-android isn't an Android or iOS target")]
    [InlineData("net10.0-android", "-p ios", "This project has no ios target")]
    public async Task RefusesAHeadItCannotBuild(string frameworks, string args, string message) {
        string dir = Run.NewFolder();
        // The project holds nothing but a TargetFrameworks list, so each refusal is decided from
        // that list and the options.
        File.WriteAllText(Path.Combine(dir, "App.csproj"),
            $"<Project><PropertyGroup><TargetFrameworks>{frameworks}</TargetFrameworks></PropertyGroup></Project>");
        await Run.AssertRefusesAsync(dir, $"--site SITE {args}", message);
    }
}
