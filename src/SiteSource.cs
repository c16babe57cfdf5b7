using System.Collections.Concurrent;

namespace MauiWebRunner.Cli;

/// <summary>
/// Where the client's files come from (--site): a build-site.sh output folder on disk, or a deployed
/// web-runner site over HTTP (its dist/, with a version.txt we turn into a cache key: a new build means
/// a new cache folder). Over HTTP we fetch files the visiting browser asks for, on demand, and keep them
/// in that folder for later runs.
/// </summary>
sealed class SiteSource
{
    SiteSource(Uri? remote, string root, string description)
    {
        _remote = remote;
        _root = root;
        Description = description;
    }

    public string Description { get; }

    readonly Uri? _remote;     // null: $WWWROOT, no fetching
    readonly string _root;
    readonly ConcurrentDictionary<string, Lazy<Task<bool>>> _downloads = new();

    // Shared by all downloads; generous timeout since the runtime files can be large on a slow line.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static async Task<SiteSource> CreateAsync(string site, CancellationToken ct)
    {
        if (Directory.Exists(site))
        {
            var root = Path.GetFullPath(site);
            if (!File.Exists(Path.Combine(root, "index.html")))
                throw new CliException($"{root} has no index.html: --site wants the dist/ folder build-site.sh makes.");
            return new SiteSource(null, root, root);
        }

        if (!Uri.TryCreate(site.EndsWith('/') ? site : site + "/", UriKind.Absolute, out var remote) || remote.IsFile)
            throw new CliException($"--site: {site} is neither a folder nor a URL.");

        var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".mauiwebrunner", "site", remote.Host);
        var version = await GetVersionAsync(remote, ct);
        if (version != null)
            return new SiteSource(remote, Path.Combine(cacheRoot, version), $"{remote} (build {version})");

        // version.txt unreachable but a previous run cached the site: serve from that copy
        var cached = Directory.Exists(cacheRoot)
            ? new DirectoryInfo(cacheRoot).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (cached != null)
        {
            Out.Warn($"Couldn't reach {remote}: using the runner cached from build {cached.Name}.");
            return new SiteSource(remote, cached.FullName, $"{remote} (cached build {cached.Name})");
        }

        // Unversioned site (no version.txt, old build): every run downloads into the same tree.
        return new SiteSource(remote, Path.Combine(cacheRoot, "unversioned"), remote.ToString());
    }

    static async Task<string?> GetVersionAsync(Uri remote, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var text = (await Http.GetStringAsync(new Uri(remote, "version.txt"), timeout.Token)).Trim();
            // Only letters, digits, '-', '.' and '_' are kept, so "1.2.3\n" becomes the folder
            // name "1.2.3".
            var version = new string(text.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
            return version.Length > 0 ? version : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null; // timeout, unreachable, or 404
        }
    }

    /// <summary>Local path of the requested site file (downloading it from HTTP sites), null if it doesn't exist.</summary>
    public async Task<string?> GetFileAsync(string requestPath, CancellationToken ct)
    {
        var relative = Uri.UnescapeDataString(requestPath).TrimStart('/');
        // "/" and "docs/" map to "index.html" and "docs/index.html".
        if (relative.Length == 0 || relative.EndsWith('/')) relative += "index.html";

        // never serve outside the site root
        var parts = relative.Split('/');
        // An empty segment catches "a//b"; every segment is checked, not just the whole path.
        if (parts.Any(s => s is "" or "." or ".." || s.Contains('\\') || Path.IsPathRooted(s)))
            return null;

        var local = Path.Combine([_root, ..parts]);
        if (File.Exists(local)) return local;
        if (_remote == null) return null;

        // Lazy makes DownloadAsync run once per path even if GetOrAdd races and builds two
        // factories. It gets no token, so no single request can cancel it.
        var download = _downloads.GetOrAdd(relative, path => new Lazy<Task<bool>>(() => DownloadAsync(path, local)));

        // a canceled waiter must not abort the shared download for everyone else
        var ok = false;
        try { ok = await download.Value.WaitAsync(ct); }
        // a missing file, or a download that failed (network error, timeout): let a later request retry
        finally { if (!ok && download.Value.IsCompleted) _downloads.TryRemove(relative, out _); }
        return ok ? local : null;
    }

    /// <summary>
    /// Downloads one site file from the remote site into the local cache; false if the server doesn't have it.
    /// </summary>
    async Task<bool> DownloadAsync(string relative, string local)
    {
        using var response = await Http.GetAsync(new Uri(_remote!, relative), HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);

        // unique temp per request: two workers can download the same file at once (a visitor's reload)
        var tmp = $"{local}.{Guid.NewGuid():N}.part";
        await using (var file = File.Create(tmp))
            await response.Content.CopyToAsync(file);
        // The rename happens only after the copy completes, so the File.Exists check in
        // GetFileAsync never sees a half-written file. Overwrite is needed because a concurrent
        // download of the same file may have finished first.
        File.Move(tmp, local, overwrite: true);
        return true;
    }
}
