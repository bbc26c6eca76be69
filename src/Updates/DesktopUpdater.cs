/*
 * Checks the server given as base address for a newer client and downloads it. CheckAsync reads
 * desktop/latest. DownloadAsync streams the installer it announced to the temp folder and hashes
 * it along the way. Launch starts the returned path. The two network methods run inside Guard,
 * which gives each failure one user message, and they share one HttpClient that Dispose releases.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace Id56Features.Desktop.Updates;

internal sealed record DesktopUpdate(Version Version, Uri Url, string Sha256);

internal sealed record UpdateDownloadProgress(int Percentage);

internal sealed class UpdateException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// Checks SELLEVIA for a newer client and downloads it. Every failure, but a cancellation by the
/// user, becomes an UpdateException with a message for the user.
/// </summary>
internal sealed class DesktopUpdater(Uri server) : IDisposable
{
    private readonly HttpClient _http = new() { BaseAddress = server };

    /// <summary>The SELLEVIA installer leaves its uninstaller beside the executable.</summary>
    public bool CanInstall => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unins000.exe"));

    public Task<DesktopUpdate?> CheckAsync(CancellationToken cancellationToken) => Guard(async () =>
    {
        using var response = await _http.GetAsync("desktop/latest", cancellationToken);
        // A 404 means the server has no release at all, which is reported as no update rather than
        // as a failure.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var release = JObject.Parse(await response.Content.ReadAsStringAsync());
        var update = new DesktopUpdate(Version.Parse((string)release["version"]!),
            new Uri(server, (string)release["url"]!), (string)release["sha256"]!);
        return update.Version > typeof(DesktopUpdater).Assembly.GetName().Version ? update : null;
    }, "No se pudo comprobar si hay actualizaciones del cliente.", cancellationToken);

    /// <summary>Saves the installer in the temp folder and returns its path.</summary>
    public Task<string> DownloadAsync(DesktopUpdate update, IProgress<UpdateDownloadProgress> progress,
        CancellationToken cancellationToken) => Guard(async () =>
    {
        // The file name is the last segment of the URL, so
        // desktop/downloads/id56features-9.9.9.exe is saved as id56features-9.9.9.exe in the temp
        // folder; File.Create replaces an older copy.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(update.Url.LocalPath));
        using var response = await _http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length, and then no progress is reported.
        var length = response.Content.Headers.ContentLength;
        using var sha256 = SHA256.Create();
        using (var input = await response.Content.ReadAsStreamAsync())
        using (var output = File.Create(path))
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, cancellationToken);
                // The hash is fed the same bytes as the file, so the installer is checked without
                // a second read.
                sha256.TransformBlock(buffer, 0, read, null, 0);
                total += read;
                // Percentage is the share of bytes written so far: 40960 of 81920 reports 50.
                if (length > 0) progress.Report(new((int)(100 * total / length)));
            }
            // Finishing the transform is required before Hash can be read below.
            sha256.TransformFinalBlock(buffer, 0, 0);
        }

        // BitConverter gives dash-separated uppercase pairs such as AB-CD. With the dashes
        // removed, they are compared with the announced hex in any case.
        if (!string.Equals(BitConverter.ToString(sha256.Hash).Replace("-", ""), update.Sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new UpdateException("La actualización descargada está dañada y se ha descartado.");
        }

        return path;
    }, "No se pudo descargar la actualización del cliente.", cancellationToken);

    public Process? Launch(string installer)
    {
        try
        {
            return Process.Start(installer);
        }
        catch (Exception exception)
        {
            throw new UpdateException("No se pudo iniciar el instalador de la actualización.", exception);
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Rethrows an UpdateException as it is, and an OperationCanceledException only when this token
    /// asked for it; anything else, including an HttpClient timeout, is wrapped with the caller's
    /// message.
    /// </summary>
    private static async Task<T> Guard<T>(Func<Task<T>> action, string message, CancellationToken cancellationToken)
    {
        try
        {
            return await action();
        }
        catch (Exception exception) when (exception is not UpdateException
                                          && !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            throw new UpdateException(message, exception);
        }
    }
}
