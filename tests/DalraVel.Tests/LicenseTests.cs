/*
 * Tests for the licence manager's trial and stored licence, key and activation-code checks, and
 * the machine code. Each test gets a LicenseManager on its own new folder, so trial records never
 * carry over between tests. The first GetState on an empty folder starts the trial, and
 * BackdateTrial then moves its start earlier.
 */
using System.IO;
using System.Text;
using DalraVel.Core;
using DalraVel.Stubs;
using Xunit;

namespace DalraVel.Tests;

public class LicenseTests
{
    /// <summary>
    /// A new GUID folder per manager means every test starts from a first use.
    /// </summary>
    private static LicenseManager NewManager(out string directory)
    {
        directory = Path.Combine(TestSettingsFolder.Root, "licence-" + Guid.NewGuid().ToString("N"));
        return new LicenseManager(directory);
    }

    [Fact]
    public void FirstUseIsAUsableTrialWithItsDaysLeft()
    {
        LicenseState state = NewManager(out _).GetState();

        Assert.Equal(LicenseStatus.Trial, state.Status);
        Assert.True(state.IsUsable);
        Assert.Equal(LicenseManager.TrialDays, state.DaysRemaining);
    }

    [Fact]
    public void TrialOverOrItsRecordAlteredIsTrialExpired()
    {
        var over = NewManager(out _);
        // The first GetState creates the trial record. Moving its start back by the full trial
        // length leaves zero days, which counts as expired.
        over.GetState();
        over.BackdateTrial(TimeSpan.FromDays(LicenseManager.TrialDays));
        LicenseState state = over.GetState();
        Assert.Equal(LicenseStatus.TrialExpired, state.Status);
        Assert.False(state.IsUsable);

        // A start moved a day later, keeping the old seal, would lengthen the trial: it ends it.
        var altered = NewManager(out string directory);
        altered.GetState();
        string path = Path.Combine(directory, LicenseManager.TrialFileName);
        // The trial record is read as ticks and a seal separated by "|". Only the ticks are
        // changed, so the seal no longer matches.
        string[] record = File.ReadAllText(path).Split('|');
        File.WriteAllText(path, (long.Parse(record[0]) + TimeSpan.TicksPerDay) + "|" + record[1]);
        Assert.Equal(LicenseStatus.TrialExpired, altered.GetState().Status);
    }

    [Fact]
    public void GarbledAndAlteredKeysAreRefused()
    {
        var manager = NewManager(out _);
        // The payload is well formed and names this machine, but its signature part was not made
        // by signing it, so Activate must refuse it.
        string data = "{\"customer\":\"Test\",\"edition\":\"Site\",\"machine\":\"" + HardwareId.Current + "\"}";
        string altered = Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) + "." + Convert.ToBase64String(new byte[256]);

        LicenseState garbledState = manager.Activate("not a licence key");
        LicenseState alteredState = manager.Activate(altered);

        Assert.Equal(LicenseStatus.Invalid, garbledState.Status);
        Assert.Equal(LicenseStatus.Invalid, alteredState.Status);
        // The two failures must be reported with different messages, and neither may end the
        // running trial.
        Assert.NotEqual(garbledState.Message, alteredState.Message);
        Assert.Equal(LicenseStatus.Trial, manager.GetState().Status);
    }

    [Fact]
    public async Task ActivationCodeIsRefusedByTheStandInServer()
    {
        var manager = NewManager(out _);
        // ServerUrl is static, so it is pointed at the local LicenseServer and restored in
        // finally, which keeps other tests on the product address.
        string productServer = CloudLicense.ServerUrl;
        using var server = new LicenseServer();
        CloudLicense.ServerUrl = server.Url;
        try
        {
            // Activation codes are recognised despite surrounding spaces and a lower-case prefix.
            // A dotted base64 text is treated as a signed key instead.
            Assert.True(CloudLicense.IsActivationCode(" rg-AB12-CD34-EF56 "));
            Assert.False(CloudLicense.IsActivationCode("eyJjdXN0b21lciI6IlQifQ==.AAAA"));
            LicenseState state = await CloudLicense.ActivateAsync(" rg-AB12-CD34-EF56 ", manager);

            Assert.Equal(LicenseStatus.Invalid, state.Status);
            // The refusal message carries the code after trimming and conversion to upper case.
            Assert.Contains("RG-AB12-CD34-EF56", state.Message);
            Assert.Equal(LicenseStatus.Trial, manager.GetState().Status);
        }
        finally
        {
            CloudLicense.ServerUrl = productServer;
        }
    }

    [Fact]
    public void RemovalTakesTheLicenceOffThisMachine()
    {
        // With the trial over, a stored licence that does not check out is what the state shows.
        var manager = NewManager(out string directory);
        manager.GetState();
        manager.BackdateTrial(TimeSpan.FromDays(LicenseManager.TrialDays));
        string path = Path.Combine(directory, LicenseManager.LicenseFileName);
        // A licence file that cannot be read takes precedence over the expired trial in the
        // reported state.
        File.WriteAllText(path, "damaged");
        Assert.Equal(LicenseStatus.Invalid, manager.GetState().Status);

        manager.Deactivate();

        Assert.False(File.Exists(path));
        // Deactivate deletes only the licence file. The trial record stays, so the state goes back
        // to TrialExpired.
        Assert.Equal(LicenseStatus.TrialExpired, manager.GetState().Status);
    }

    [Fact]
    public void MachineCodeIsTheSameTwice()
    {
        Assert.Equal(HardwareId.Current, HardwareId.Current);
        // Format gives four groups of four upper-case hex digits joined by hyphens.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", HardwareId.Format(HardwareId.Current));
    }
}
