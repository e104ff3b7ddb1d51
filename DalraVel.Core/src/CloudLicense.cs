using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalraVel.Core;

/// <summary>
/// Online activation. An RG- activation code goes with this machine's code to the licence server,
/// which answers 200 with a licence key signed for this machine, or 403 with the reason it
/// refuses. The manager stores the key with the code, so the licence can be checked again later.
/// </summary>
public static class CloudLicense
{
    /// <summary>The product's licence server; only a test points it elsewhere.</summary>
    internal static string ServerUrl { get; set; } = "https://caldebex.com/api/license/";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private static readonly Regex CodePattern = new(@"^RG(-[A-Z0-9]+)+$", RegexOptions.IgnoreCase);

    public static bool IsActivationCode(string text) => CodePattern.IsMatch(text.Trim());

    public static async Task<LicenseState> ActivateAsync(string code, LicenseManager manager)
    {
        code = code.Trim().ToUpperInvariant();
        var answer = await AskAsync("activate", code).ConfigureAwait(false);
        if (answer.Key is not null) return manager.Store(answer.Key, code);
        return answer.Refused
            ? new LicenseState { Status = LicenseStatus.Invalid, Message = answer.Reason ?? "The license server did not accept this activation code." }
            : new LicenseState { Status = LicenseStatus.LicenseCheckFailed, Message = "The license server could not be reached. Check the internet connection and try again." };
    }

    /// <summary>Asks the server about a licence got online; a refusal takes it off this machine.</summary>
    internal static LicenseState Recheck(string code, LicenseState licence, LicenseManager manager)
    {
        var answer = AskAsync("check", code).GetAwaiter().GetResult();
        if (answer.Key is not null) return manager.Store(answer.Key, code);
        if (!answer.Refused)
            return new LicenseState
            {
                Status = LicenseStatus.LicenseCheckFailed,
                Edition = licence.Edition,
                Customer = licence.Customer,
                Message = "The license could not be checked with the license server. Check the internet connection and try again.",
            };

        manager.Deactivate();
        return new LicenseState
        {
            Status = LicenseStatus.Revoked,
            Edition = licence.Edition,
            Customer = licence.Customer,
            ExpiresOnUtc = licence.ExpiresOnUtc,
            Message = answer.Reason ?? "The license server no longer accepts this license; it was removed from this PC.",
        };
    }

    /// <summary>
    /// Anything but a 200 with a key or a 403 with a JSON reason — no answer, a timeout, a server
    /// error — means the server could not be asked.
    /// </summary>
    private static async Task<(string? Key, bool Refused, string? Reason)> AskAsync(string action, string code)
    {
        try
        {
            UpdateCheck.EnsureModernTls();
            using var client = new HttpClient { Timeout = Timeout };
            string body = JsonSerializer.Serialize(new Dictionary<string, string> { ["code"] = code, ["machine"] = HardwareId.Current });
            using var response = await client.PostAsync(ServerUrl + action, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string? reason = Read(text, "error");
                DiagnosticLog.Write(LogLevel.Warning, "Licence server refused the " + action + ": " + reason);
                return (null, true, reason);
            }

            response.EnsureSuccessStatusCode();
            return (Read(text, "key") ?? throw new FormatException("The answer carried no key."), false, null);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(LogLevel.Warning, "Licence server could not be asked (" + action + "): " + ex.Message);
            return (null, false, null);
        }
    }

    private static string? Read(string json, string name)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
