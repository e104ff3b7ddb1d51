using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalraVel.Core;

/// <summary>The outcome of asking the server whether a newer release exists.</summary>
public enum UpdateCheckStatus { UpToDate, UpdateAvailable, Failed }

/// <summary>
/// The silent check made when the person asks. A single small JSON document is fetched, its
/// version compared with the build, and a download page named when there is something newer
/// than what is installed.
/// </summary>
public static class UpdateCheck
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    // The manifest is a few hundred bytes; a larger answer would be an error page or a cache.
    private const int MaxManifestBytes = 64 * 1024;

    /// <summary>
    /// Asks the server what the newest released build is and compares it with the one running.
    /// Any failure — offline, DNS, timeout, a non-JSON answer — is a
    /// <see cref="UpdateCheckStatus.Failed"/> so the person sees an unreachable notice rather than
    /// an up-to-date one, and the outcome names why in the diagnostic log.
    /// </summary>
    public static async Task<UpdateCheckResult> RunAsync(Version installedVersion)
    {
        try
        {
            // .NET Framework's HttpWebRequest only talked TLS 1.0/1.1 without this, so enable
            // the modern protocols before the request is made.
            EnsureModernTls();
            var manifest = await FetchAsync().ConfigureAwait(false);
            var latest = ReadVersion(manifest, out var downloadUrl);
            if (latest is null)
            {
                DiagnosticLog.Write(LogLevel.Warning, "Update check: the manifest carried no usable version.");
                return Failure("The version could not be read.", installedVersion);
            }

            DiagnosticLog.Write(LogLevel.Info, $"Update check: installed {installedVersion}, published {latest}.");
            return new UpdateCheckResult
            {
                Status = latest > installedVersion
                    ? UpdateCheckStatus.UpdateAvailable
                    : UpdateCheckStatus.UpToDate,
                LatestVersion = latest,
                InstalledVersion = installedVersion,
                DownloadUrl = downloadUrl,
            };
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(LogLevel.Warning, "Update check failed: " + ex.Message);
            // The exception message reaches both the log and the result, so the person can be
            // shown why.
            return Failure(ex.Message, installedVersion);
        }
    }

    /// <summary>
    /// InstalledVersion is kept on failure so the installed build can still be shown.
    /// </summary>
    private static UpdateCheckResult Failure(string error, Version? installedVersion) =>
        new()
        {
            Status = UpdateCheckStatus.Failed,
            InstalledVersion = installedVersion,
            Error = error,
        };

    private static async Task<string> FetchAsync()
    {
        using var handler = new HttpClientHandler();
        // Compression is negotiated only where the handler supports it; the manifest is tiny,
        // so this is a nicety for the server rather than a requirement.
        if (handler.SupportsAutomaticDecompression)
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

        // The client and handler are disposed after each check, which is made only when the person
        // asks.
        using var client = new HttpClient(handler) { Timeout = Timeout };
        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", "SkuGallery/" + CurrentVersionString() + " (+https://caldebex.com)");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");

        // ResponseHeadersRead lets the declared length be checked before the body is read.
        using var response = await client
            .GetAsync(ProductInfo.UpdateManifestUrl, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A missing or chunked Content-Length passes this check, so the length test after reading
        // is what limits every answer.
        if (response.Content.Headers.ContentLength is > MaxManifestBytes)
            throw new InvalidOperationException("The version manifest is larger than expected.");

        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // This counts characters, not bytes, so multi-byte text can exceed the byte figure
        // slightly before it is rejected.
        if (text.Length > MaxManifestBytes)
            throw new InvalidOperationException("The version manifest is larger than expected.");
        return text;
    }

    /// <summary>
    /// Reads <c>version</c> out of the manifest. Returns <c>null</c> when the document is not
    /// JSON or carries no valid version, and names the download address only when the manifest
    /// carries a trusted one.
    /// </summary>
    public static Version? ReadVersion(string manifest, out string downloadUrl)
    {
        // Set before parsing so every return, including null, leaves the out value at the
        // product's own download page.
        downloadUrl = ProductInfo.DownloadUrl;
        JsonDocument document;
        try { document = JsonDocument.Parse(manifest); }
        catch (JsonException) { return null; }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // An untrusted or non-string downloadUrl is ignored rather than failing the check; the
            // default page from ProductInfo stays in place.
            if (root.TryGetProperty("downloadUrl", out var urlEl) &&
                urlEl.ValueKind == JsonValueKind.String && IsTrustedUrl(urlEl.GetString()!))
                downloadUrl = urlEl.GetString()!;

            // Version.TryParse needs at least major.minor, so "2" alone yields null while "2.1.0"
            // parses.
            return root.TryGetProperty("version", out var verEl) &&
                verEl.ValueKind == JsonValueKind.String && Version.TryParse(verEl.GetString(), out var v)
                ? v : null;
        }
    }

    /// <summary>
    /// A download address is only ever passed to the system's browser, so it is taken on trust
    /// only when it is an https address on the company's own domain — a tampered manifest must
    /// not be able to send a person to an arbitrary site.
    /// </summary>
    public static bool IsTrustedUrl(string candidate)
    {
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return false;
        // A plain http address, or any other scheme such as file, is refused even on the company
        // domain.
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        return uri.Host.Equals("caldebex.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".caldebex.com", StringComparison.OrdinalIgnoreCase);
    }

    private static string CurrentVersionString()
    {
        // Falls back to "1.0" only when the assembly carries no version.
        return typeof(UpdateCheck).Assembly.GetName().Version?.ToString() ?? "1.0";
    }

    /// <summary>
    /// .NET Framework's HttpWebRequest only speaks TLS 1.0/1.1 until the flags are set; where
    /// TLS 1.3 is not supported, TLS 1.2 alone is enabled.
    /// </summary>
    internal static void EnsureModernTls()
    {
        try
        {
            // The flags are OR-ed in, so protocols already enabled elsewhere in the process stay
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12
                                                  | SecurityProtocolType.Tls13;
        }
        catch (NotSupportedException)
        {
            // Reached when the runtime rejects the Tls13 flag; TLS 1.2 is then added on its own.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
