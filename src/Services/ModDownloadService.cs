using Haruspis.Models;
using Serilog;

namespace Haruspis.Services;

/// <summary>
/// Downloads a mod release to a temporary file, and joins that download to ModInstallService for
/// the workshop's download-and-install. No UI: the window and the update flow both call it.
/// </summary>
public sealed class ModDownloadService
{
    private static readonly ILogger Logger = Log.ForContext<ModDownloadService>();

    private readonly HttpClient _httpClient;

    public ModDownloadService(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Downloads url to a new temporary file, reporting 0..100 when the size is known, and returns
    /// its path; the caller deletes it. The file keeps the URL's extension (".zip" when there is
    /// none) because ModInstallService unpacks by extension. On failure the partial file is deleted
    /// and the exception propagates.
    /// </summary>
    public async Task<string> DownloadAsync(string url, IProgress<double>? progress, CancellationToken token)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("This mod has no valid download link.");
        }

        var extension = Path.GetExtension(uri.AbsolutePath);
        var tempFile = Path.Combine(Path.GetTempPath(), $"haruspis-{Guid.NewGuid():N}{(string.IsNullOrEmpty(extension) ? ".zip" : extension)}");
        Logger.Information("Downloading {Url} to {TempFile}", uri, tempFile);

        try
        {
            using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"The download failed: the server answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
            }

            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using var target = File.Create(tempFile);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            progress?.Report(0);
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                received += read;
                if (total > 0)
                {
                    progress?.Report(Math.Min(100d, received * 100d / total.Value));
                }
            }

            progress?.Report(100);
            return tempFile;
        }
        catch
        {
            TryDeleteFile(tempFile);
            throw;
        }
    }

    /// <summary>
    /// Downloads mod.DownloadUrl and installs it with installService into modsRoot, returning the
    /// install folder. Progress runs 0..80 for the download and 80..100 for the install. On any
    /// failure the temporary file is removed, and the install removes its own partial folder,
    /// before the exception propagates, so nothing is left half installed.
    /// </summary>
    public async Task<string> DownloadAndInstallAsync(ModInstallService installService, ModEntry mod, string modsRoot, string platformPreference, IProgress<double>? progress, CancellationToken token)
    {
        var tempFile = await DownloadAsync(mod.DownloadUrl, progress == null ? null : new ScaledProgress(progress, 0, 0.8), token).ConfigureAwait(false);
        try
        {
            return await installService.InstallAsync(mod, tempFile, modsRoot, platformPreference,
                progress == null ? null : new ScaledProgress(progress, 80, 0.2), token).ConfigureAwait(false);
        }
        finally
        {
            TryDeleteFile(tempFile);
        }
    }

    private sealed class ScaledProgress(IProgress<double> inner, double offset, double scale) : IProgress<double>
    {
        public void Report(double value) => inner.Report(offset + value * scale);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warning(ex, "Could not delete temporary download {Path}", path);
        }
    }
}
