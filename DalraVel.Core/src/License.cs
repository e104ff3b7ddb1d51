using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalraVel.Core;

/// <summary>What the licence check found, and what the licence window shows of it.</summary>
public sealed class LicenseState
{
    public LicenseStatus Status { get; init; }
    public LicenseEdition Edition { get; init; }
    public string Customer { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public DateTime? ExpiresOnUtc { get; init; }
    public int DaysRemaining { get; init; }
    public bool IsUsable => Status == LicenseStatus.Trial || Status == LicenseStatus.Licensed;
}

/// <summary>
/// The licence check of one per-user folder. A first use on a machine starts a trial kept in that
/// folder and tied to the machine. A licence key (pasted, or got through online activation) is
/// stored beside it and checked against the public key below on every read.
/// </summary>
public sealed class LicenseManager
{
    internal const int TrialDays = 14;
    internal const string LicenseFileName = "license.key";
    internal const string TrialFileName = "trial.dat";

    /// <summary>
    /// Only the public half of the key licence keys are signed with: keys are made by the vendor,
    /// never by this program.
    /// </summary>
    private const string PublicKeyXml = "<RSAKeyValue><Modulus>uuXu1GM1aZYjrJEZlFWV/lr7pC89fg6SjHfw/WvczDkFJXBlCgzyEs2vEr2XeP/r8O/5rI9J/M/1zOVLzE4Y368br4tIYS5PpR2CHDb53Tp+83T6oSNHHxQpqIEgpcR4f/i+bp2+bqjRjGwm62EQrN0RUCotOiUR7xC1gZhJGMeLi5lW3Lljs+/X8UAOxHHluekAibuRU3nwPnSyvYQacn37JcJxrbZqQ2/cI+ayPKSaO6+6GgwnuVe8KPZThFhpWlROm6SD7GVMSFZl4yqx/+Q2fNZY15hZ00uoKAgqqLcCJWzPoExoqzZh8JOlBr6f8J0dC5kRUHRg2a1uVo7PhQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private const string Garbled = "The license key could not be read. Paste the whole key as you received it.";
    private const string NotGenuine = "This license key is not genuine: it has been changed or was not issued for this product.";

    private readonly string _directory;
    private readonly bool _refreshFromCloud;
    // The one check with the licence server in this manager's life; the window reads the state often.
    private LicenseState? _cloudState;

    public LicenseManager(string directory, bool refreshFromCloud = false)
    {
        _directory = directory;
        _refreshFromCloud = refreshFromCloud;
    }

    private string LicensePath => Path.Combine(_directory, LicenseFileName);
    private string TrialPath => Path.Combine(_directory, TrialFileName);

    /// <summary>
    /// A stored licence that checks out wins (one got online is first checked again with the
    /// server when asked to refresh). Otherwise the trial, unless it is over and the stored
    /// licence has more to say (expired, another machine, damaged).
    /// </summary>
    public LicenseState GetState()
    {
        LicenseState? licence = null;
        if (File.Exists(LicensePath))
        {
            // Line one is the key; line two, when present, the activation code it was got with.
            string[] lines = File.ReadAllLines(LicensePath);
            licence = Check(lines.Length > 0 ? lines[0] : string.Empty);
            if (licence.Status == LicenseStatus.Licensed)
                return _refreshFromCloud && lines.Length > 1
                    ? _cloudState ??= CloudLicense.Recheck(lines[1], licence, this)
                    : licence;
        }

        LicenseState trial = TrialState();
        return trial.IsUsable || licence is null ? trial : licence;
    }

    /// <summary>Stores an offline licence key when it is valid for this machine today.</summary>
    public LicenseState Activate(string key) => Store(key, null);

    public void Deactivate()
    {
        File.Delete(LicensePath);
        _cloudState = null;
        DiagnosticLog.Write(LogLevel.Info, "Licence: removed from this machine.");
    }

    /// <summary>The key is stored only when it checks out; a refused key leaves the stored one.</summary>
    internal LicenseState Store(string key, string? activationCode)
    {
        LicenseState state = Check(key);
        if (state.Status != LicenseStatus.Licensed)
        {
            DiagnosticLog.Write(LogLevel.Warning, "Licence: a key was refused (" + state.Status + ").");
            return state;
        }

        Directory.CreateDirectory(_directory);
        File.WriteAllText(LicensePath, Compact(key) + (activationCode is null ? string.Empty : Environment.NewLine + activationCode));
        _cloudState = activationCode is null ? null : state;
        DiagnosticLog.Write(LogLevel.Info, "Licence: activated for " + state.Customer + ".");
        return state;
    }

    /// <summary>Moves the trial's start back, never forward; tests reach the trial's end with it.</summary>
    internal void BackdateTrial(TimeSpan by) => WriteTrial((ReadTrialStart() ?? DateTime.UtcNow) - by.Duration());

    /// <summary>
    /// A key is base64 of its JSON data (customer, edition, machine, expires), a dot, and base64
    /// of its RSA SHA-256 signature. The signature is checked first, then the machine, then the date.
    /// </summary>
    private static LicenseState Check(string key)
    {
        string[] parts = Compact(key).Split('.');
        byte[]? data = parts.Length == 2 ? FromBase64(parts[0]) : null;
        byte[]? signature = parts.Length == 2 ? FromBase64(parts[1]) : null;
        if (data is null || signature is null) return Refused(Garbled);
        if (!Verify(data, signature)) return Refused(NotGenuine);

        string customer, machine;
        LicenseEdition edition;
        DateTime? expires;
        try
        {
            using var document = JsonDocument.Parse(data);
            JsonElement root = document.RootElement;
            customer = root.GetProperty("customer").GetString() ?? string.Empty;
            machine = root.GetProperty("machine").GetString() ?? string.Empty;
            edition = root.GetProperty("edition").GetString() switch
            {
                "SingleSeat" => LicenseEdition.SingleSeat,
                "Site" => LicenseEdition.Site,
                _ => throw new FormatException("Unknown edition."),
            };
            expires = root.TryGetProperty("expires", out JsonElement date) ? date.GetDateTime().ToUniversalTime() : null;
        }
        catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is KeyNotFoundException || ex is InvalidOperationException)
        {
            return Refused(Garbled);
        }

        if (!string.Equals(Plain(machine), Plain(HardwareId.Current), StringComparison.Ordinal))
            return new LicenseState
            {
                Status = LicenseStatus.WrongMachine,
                Edition = edition,
                Customer = customer,
                Message = "This license key was issued for another computer (machine code " + HardwareId.Format(machine) + ").",
            };

        DateTime now = DateTime.UtcNow;
        if (expires <= now)
            return new LicenseState
            {
                Status = LicenseStatus.Expired,
                Edition = edition,
                Customer = customer,
                ExpiresOnUtc = expires,
                Message = "This license expired on " + expires.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) + ".",
            };

        return new LicenseState
        {
            Status = LicenseStatus.Licensed,
            Edition = edition,
            Customer = customer,
            ExpiresOnUtc = expires,
            // A licence without an end date never runs low.
            DaysRemaining = expires is null ? int.MaxValue : DaysUntil(expires.Value, now),
            Message = "Licensed to " + customer + " on this PC.",
        };
    }

    private static bool Verify(byte[] data, byte[] signature)
    {
        try
        {
            using var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
            rsa.FromXmlString(PublicKeyXml);
            return rsa.VerifyData(data, "SHA256", signature);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The trial: started on first use, it runs TrialDays days. A record altered, made on another
    /// machine, or dated after today (the clock was turned back) counts as a trial that is over.
    /// </summary>
    private LicenseState TrialState()
    {
        DateTime now = DateTime.UtcNow;
        DateTime? start = ReadTrialStart();
        if (start is null)
        {
            try
            {
                WriteTrial(now);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DiagnosticLog.Error("Licence: the trial could not be started", ex);
                return new LicenseState { Status = LicenseStatus.NotActivated, Message = "The free trial could not be started: the settings folder cannot be written." };
            }

            DiagnosticLog.Write(LogLevel.Info, "Licence: trial of " + TrialDays + " days started.");
            start = now;
        }

        DateTime end = start.Value.AddDays(TrialDays);
        bool untrusted = start == DateTime.MinValue || start > now.AddDays(1);
        if (untrusted || now >= end)
            return new LicenseState
            {
                Status = LicenseStatus.TrialExpired,
                Edition = LicenseEdition.Trial,
                ExpiresOnUtc = untrusted ? null : end,
                Message = "The free trial has ended. Enter an activation code or a license key to continue.",
            };

        int days = DaysUntil(end, now);
        return new LicenseState
        {
            Status = LicenseStatus.Trial,
            Edition = LicenseEdition.Trial,
            ExpiresOnUtc = end,
            DaysRemaining = days,
            Message = days == 1 ? "Free trial: 1 day left." : "Free trial: " + days + " days left.",
        };
    }

    /// <summary>Null when no trial was started here; DateTime.MinValue when the record does not check out.</summary>
    private DateTime? ReadTrialStart()
    {
        if (!File.Exists(TrialPath)) return null;
        string[] parts = File.ReadAllText(TrialPath).Trim().Split('|');
        return parts.Length == 2 && parts[1] == Seal(parts[0])
            && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
            ? new DateTime(ticks, DateTimeKind.Utc)
            : DateTime.MinValue;
    }

    private void WriteTrial(DateTime startUtc)
    {
        Directory.CreateDirectory(_directory);
        string ticks = startUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        File.WriteAllText(TrialPath, ticks + "|" + Seal(ticks));
    }

    /// <summary>Ties the trial record to this machine: the seal is keyed with the machine code.</summary>
    private static string Seal(string text)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("trial:" + HardwareId.Current));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    private static LicenseState Refused(string message) => new() { Status = LicenseStatus.Invalid, Message = message };

    private static int DaysUntil(DateTime endUtc, DateTime nowUtc) => (int)Math.Ceiling((endUtc - nowUtc).TotalDays);

    private static string Compact(string key) => new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static string Plain(string machineCode) => machineCode.Replace("-", string.Empty).ToUpperInvariant();

    private static byte[]? FromBase64(string text)
    {
        try
        {
            byte[] bytes = Convert.FromBase64String(text);
            return bytes.Length > 0 ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
