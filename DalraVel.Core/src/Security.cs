namespace DalraVel.Core;

/// <summary>Whether the app is licensed, on trial, expired, or unusable.</summary>
public enum LicenseStatus
{
    NotActivated,
    /// <summary>
    /// Trial and TrialExpired are separate from Licensed and Expired, keeping trial state apart
    /// from a bought licence.
    /// </summary>
    Trial,          // within the evaluation window
    TrialExpired,   // trial ran out, no valid licence
    Licensed,       // active licence
    Expired,        // licence run out
    WrongMachine,
    Invalid,
    Revoked,
    LicenseCheckFailed,
}

public enum LicenseEdition { Trial, SingleSeat, Site }
