using MauiWebRunner.Cli;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using var cts = new CancellationTokenSource();
// Ctrl+C cancels the one token every call gets: a running build has its process tree killed, and the
// server stops.
Console.CancelKeyPress += (_, e) => {
    e.Cancel = true;
    cts.Cancel();
};
try {
    CliOptions options = CliOptions.Parse(args);
    SiteSource site = await SiteSource.CreateAsync(options.Site, cts.Token);
    Out.Step($"Site: {site.Description}");
    string package = await PackageResolver.ResolveAsync(options, cts.Token);
    string packageName = Path.GetFileName(package);

    WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
    builder.Logging.ClearProviders();
    // Only this machine can connect, on a port the system picks.
    builder.WebHost.UseUrls("http://127.0.0.1:0");
    WebApplication app = builder.Build();
    var contentTypes = new FileExtensionContentTypeProvider();
    app.MapGet("/{**path}", async (HttpContext context) => {
        // The site gets the path as it came, still escaped, so that its own checks see every segment.
        string path = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
        string? file = context.Request.Path.Value == $"/{packageName}"
            ? package
            : await site.GetFileAsync(path, context.RequestAborted);
        return file is null
            ? Results.NotFound()
            : Results.File(file, contentTypes.TryGetContentType(file, out string? type) ? type : "application/octet-stream");
    });
    await app.StartAsync(cts.Token);
    Out.Step($"Serving {packageName}: open this in a browser, and press Ctrl+C to stop.");
    Console.WriteLine($"{app.Urls.First()}/?package={Uri.EscapeDataString(packageName)}");
    await app.WaitForShutdownAsync(cts.Token);
    return 0;
} catch (CliException e) {
    Out.Error(e.Message);
    return 1;
} catch (OperationCanceledException) when (cts.IsCancellationRequested) {
    return 130;
}
