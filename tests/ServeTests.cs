/*
 * Checks what the tool serves over HTTP: an APK as it is, an .app folder zipped into an .ipa, and
 * a site folder's files, with 404 for anything outside it. A deployed site is cached per host and
 * version and served from that cache when unreachable. A download that breaks off is tried again.
 * The last theory checks each refusal message for bad input or options.
 */
namespace MauiWebRunner.Cli.Tests;

using System.IO.Compression;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

/// <summary>Jobs 1, 2, 4 and 5 of shared/JOBS.md: a ready package or an .app folder, served with a site folder or
/// a deployed site, and the errors that refuse a run.</summary>
public class ServeTests {

    /// <summary>
    /// Read once; tests compare the site root's response with these bytes, whether it comes from
    /// the folder, a download or the cache.
    /// </summary>
    static readonly byte[] SiteIndex = File.ReadAllBytes(Path.Combine(Run.Stubs, "site", "index.html"));

    [Fact]
    public async Task ServesAnApkAsItIsWithTheSiteIndexAtTheRoot() {
        string dir = Run.NewFolder();
        Run.Files(dir, "app.apk");
        using var run = new Run(dir, "app.apk --site SITE");
        var (root, package) = await run.ServingAsync();
        Assert.Equal("app.apk", package);
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "app.apk")), await Run.BytesAsync(root, package));
        // An empty path is the root, which must return the site's index.html as text/html.
        HttpResponseMessage index = await Run.GetAsync(root, "");
        Assert.Equal("text/html", index.Content.Headers.ContentType?.MediaType);
        Assert.Equal(SiteIndex, await index.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task PacksAnAppFolderAsAnIpaWithoutFrameworksOrSignature() {
        string dir = Run.NewFolder();
        // Frameworks and _CodeSignature are created so the test can check they are left out of the
        // .ipa.
        Run.Files(Path.Combine(dir, "Demo.app"), "Demo", "Info.plist", "Assets/icon.png", "Frameworks/Lib.dylib",
            "_CodeSignature/CodeResources");
        using var run = new Run(dir, "Demo.app --site SITE");
        var (root, package) = await run.ServingAsync();
        Assert.Equal("Demo.ipa", package);
        using var ipa = new ZipArchive(new MemoryStream(await Run.BytesAsync(root, package)));
        // Entries sit under Payload/Demo.app/ and are sorted ordinally, so the check does not
        // depend on zip entry order.
        Assert.Equal(["Payload/Demo.app/Assets/icon.png", "Payload/Demo.app/Demo", "Payload/Demo.app/Info.plist"],
            ipa.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task SiteFolderAnswers404ForMissingFilesAndPathsOutOfIt() {
        string dir = Run.NewFolder();
        Run.Files(dir, "app.apk");
        using var run = new Run(dir, "app.apk --site SITE");
        var (root, _) = await run.ServingAsync();
        // The second request escapes its slashes, so the .. travels inside the path rather than
        // being resolved before sending.
        Assert.Equal(HttpStatusCode.NotFound, (await Run.GetAsync(root, "missing.js")).StatusCode);
        // stubs/site/../site/index.html is a file, but not one inside the site.
        Assert.Equal(HttpStatusCode.NotFound, (await Run.GetAsync(root, "..%2Fsite%2Findex.html")).StatusCode);
    }

    [Theory]
    [InlineData(true, "stand-in-build-1")]
    [InlineData(false, "unversioned")]
    public async Task DownloadsADeployedSiteIntoItsVersionsCacheAndServesThatWhenTheSiteIsDown(bool versioned, string cache) {
        string deployedDir = Run.NewFolder(), dir = Run.NewFolder();
        Run.Files(deployedDir, "app.apk");
        Run.Files(dir, "app.apk");
        // version.txt is copied only in the versioned case, which decides whether the cache folder
        // takes the given version name or "unversioned".
        foreach (string file in versioned ? ["index.html", "version.txt"] : new[] { "index.html" })
            File.Copy(Path.Combine(Run.Stubs, "site", file), Path.Combine(deployedDir, file));
        string cached = Path.Combine(dir, ".mauiwebrunner", "site", "127.0.0.1", cache, "index.html");
        Uri site;
        // The first run serves deployedDir as its own site folder, and its root URL becomes the
        // deployed site for the second run.
        using (var deployed = new Run(deployedDir, "app.apk --site .")) {
            site = (await deployed.ServingAsync()).Root;
            using var run = new Run(dir, $"app.apk --site {site}");
            Uri root = (await run.ServingAsync()).Root;
            // No cached file right after start; the index appears in the cache only once it has
            // been requested.
            Assert.False(File.Exists(cached));
            Assert.Equal(SiteIndex, await Run.BytesAsync(root, ""));
            Assert.Equal(SiteIndex, File.ReadAllBytes(cached));
        }
        // The deployed run has been disposed by now, so this run can't reach the site, reports
        // that in Errors, and still serves the cached index.
        using var offline = new Run(dir, $"app.apk --site {site}");
        Uri offlineRoot = (await offline.ServingAsync()).Root;
        Assert.Contains($"Couldn't reach {site}", offline.Errors);
        Assert.Equal(SiteIndex, await Run.BytesAsync(offlineRoot, ""));
    }

    [Fact]
    public async Task RetriesADeployedSiteFileWhoseDownloadBrokeOff() {
        int requests = 0;
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port; deployed.Urls gives the bound address after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using WebApplication deployed = builder.Build();
        // Interlocked keeps the count right if requests overlap; only the first request is
        // aborted.
        deployed.MapGet("/index.html", (HttpContext context) => {
            if (Interlocked.Increment(ref requests) == 1) context.Abort(); // the first download breaks off
            return Results.Bytes(SiteIndex, "text/html");
        });
        await deployed.StartAsync();
        string dir = Run.NewFolder();
        Run.Files(dir, "app.apk");
        using var run = new Run(dir, $"app.apk --site {deployed.Urls.First()}");
        Uri root = (await run.ServingAsync()).Root;
        // The broken-off download answers 500, and the next request fetches the file again and
        // returns the full index.
        Assert.Equal(HttpStatusCode.InternalServerError, (await Run.GetAsync(root, "")).StatusCode);
        Assert.Equal(SiteIndex, await Run.BytesAsync(root, ""));
    }

    /// <summary>
    /// Each case gives the files to create, the arguments and the start of the expected message;
    /// with only app.apk in the folder, "--site ." names a folder lacking index.html.
    /// </summary>
    [Theory]
    [InlineData("app.aab", "app.aab --site SITE", "An .aab can't run here")]
    [InlineData("", "missing.apk --site SITE", "Not found: ")]
    [InlineData("", "--site SITE", "No .csproj in ")]
    [InlineData("a.csproj b.csproj", "--site SITE", "Several projects in ")]
    [InlineData("app.apk", "app.apk --site .", "has no index.html")]
    [InlineData("app.apk", "app.apk --site /no/such/site", "is neither a folder nor a URL")]
    [InlineData("app.apk", "app.apk", "--site is required")]
    [InlineData("app.apk", "app.apk --site", "--site needs a value")]
    [InlineData("app.apk", "app.apk --site SITE --port 80", "Unknown option --port")]
    [InlineData("", "--site SITE -p windows", "-p takes android or ios")]
    public async Task RefusesWithItsMessageAndExitCode1(string files, string args, string message) {
        string dir = Run.NewFolder();
        Run.Files(dir, files.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        await Run.AssertRefusesAsync(dir, args, message);
    }
}
