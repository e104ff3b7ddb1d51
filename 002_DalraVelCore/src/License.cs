namespace DalraVel.Core;

// SKELETON: the licence helper replaces these bodies (issue 3).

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

public sealed class LicenseManager
{
    public LicenseManager(string directory, bool refreshFromCloud = false) { }
    public LicenseState GetState() => throw new NotImplementedException();
    public LicenseState Activate(string key) => throw new NotImplementedException();
    public void Deactivate() => throw new NotImplementedException();
}

public static class HardwareId
{
    public static string Current => throw new NotImplementedException();
    public static string Format(string id) => throw new NotImplementedException();
}

public static class CloudLicense
{
    public static bool IsActivationCode(string text) => throw new NotImplementedException();
    public static Task<LicenseState> ActivateAsync(string code, LicenseManager manager) => throw new NotImplementedException();
}
