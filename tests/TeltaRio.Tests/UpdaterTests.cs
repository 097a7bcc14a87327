using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using TeltaRio;
using Xunit;

public class UpdaterTests
{
    // An assembly whose only content is its version, as an update's bytes.
    static byte[] Assembly(Version v)
    {
        string dir = Path.Combine(Path.GetTempPath(), "tr-upd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Save mode writes the assembly to disk; it is read back as bytes and the folder removed.
        var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("UpdTest") { Version = v }, AssemblyBuilderAccess.Save, dir);
        ab.DefineDynamicModule("UpdTest", "UpdTest.dll");
        ab.Save("UpdTest.dll");
        try { return File.ReadAllBytes(Path.Combine(dir, "UpdTest.dll")); }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ApplyRefusesNoNewerVersionABadSignatureAndARunOutsideTheInstallation()
    {
        byte[] same = File.ReadAllBytes(typeof(Updater).Assembly.Location);
        // The running assembly's own bytes are not newer, and bytes that are no assembly at all
        // get the same answer.
        Assert.Equal(Tr.T("upd.apply.notnewer"), Updater.Apply(same, "AAAA", false));
        Assert.Equal(Tr.T("upd.apply.notnewer"), Updater.Apply(new byte[] { 1, 2, 3 }, "AAAA", false));
        byte[] newer = Assembly(new Version(99, 0, 0, 0));
        // The signature is judged only once the version is newer, hence version 99.
        Assert.Equal(Tr.T("upd.apply.badsig"), Updater.Apply(newer, "no base64!", false));
        Assert.Equal(Tr.T("upd.apply.badsig"), Updater.Apply(newer, null, false));
        // The tests run from their build folder, not from the installed panel.
        Assert.Equal(Tr.T("upd.apply.portable"), Updater.Apply(newer, "AAAA", false));
    }

    // The update check through the broker's stand-in (stubs/broker), reached as the README says:
    // https_proxy and its certificate trusted with cert-sync. A newer build signed by another key
    // is downloaded and refused.
    [Fact]
    public async System.Threading.Tasks.Task UpdateCheckAgainstTheBrokerStandIn()
    {
        string feed = Path.Combine(Path.GetTempPath(), "tr-feed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(feed);
        // The feed first announces the current version, so the check reports it as up to date.
        File.WriteAllText(Path.Combine(feed, "ver"), Updater.Current.ToString(3));
        var broker = Process.Start(new ProcessStartInfo("python3", Path.Combine(StartTests.Root, "stubs", "broker", "broker.py") + " " + feed + " 0")
            { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            string[] first = broker.StandardOutput.ReadLine().Split(' ');
            string cert = first[1].Substring("cert=".Length), exe = Path.Combine(feed, "TeltaRio.exe");
            // The certificate must be in the user's store before any HTTPS request, hence
            // WaitForExit.
            Process.Start("cert-sync", "--quiet --user " + cert).WaitForExit();
            Environment.SetEnvironmentVariable("https_proxy", first[0].Substring("https_proxy=".Length));
            Assert.Equal(Tr.F("upd.latest", Updater.Current.ToString(3)), await Updater.UpdateNow());

            // Build + 1 makes the build newer than the running one.
            var v = new Version(Updater.Current.Major, Updater.Current.Minor, Updater.Current.Build + 1, 0);
            File.WriteAllBytes(exe, Assembly(v));
            Process.Start("openssl", "cms -sign -binary -noattr -outform DER -in " + exe + " -signer " + cert
                + " -inkey " + Path.Combine(Path.GetDirectoryName(cert), "key.pem") + " -out " + exe + ".sig").WaitForExit();
            File.WriteAllText(Path.Combine(feed, "ver"), v.ToString());
            File.WriteAllText(Path.Combine(feed, "sig"), Convert.ToBase64String(File.ReadAllBytes(exe + ".sig")));
            var f = await Updater.Latest();
            byte[] got = await Updater.Download();
            Assert.Equal(v, f.Ver);
            Assert.Equal(File.ReadAllBytes(exe), got);
            // The signature parses, yet SignedByUs refuses it because the signer is not our key.
            Assert.Null(Updater.Check(got, f.Sig, out byte[] cms));
            Assert.False(Updater.SignedByUs(got, cms));
        }
        finally
        {
            Environment.SetEnvironmentVariable("https_proxy", null);
            broker.Kill();
            Directory.Delete(feed, true);
        }
    }
}
