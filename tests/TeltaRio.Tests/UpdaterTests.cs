using System;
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
        Assert.Equal(Tr.T("upd.apply.notnewer"), Updater.Apply(same, "AAAA", false));
        Assert.Equal(Tr.T("upd.apply.notnewer"), Updater.Apply(new byte[] { 1, 2, 3 }, "AAAA", false));
        byte[] newer = Assembly(new Version(99, 0, 0, 0));
        Assert.Equal(Tr.T("upd.apply.badsig"), Updater.Apply(newer, "no base64!", false));
        Assert.Equal(Tr.T("upd.apply.badsig"), Updater.Apply(newer, null, false));
        // The tests run from their build folder, not from the installed panel.
        Assert.Equal(Tr.T("upd.apply.portable"), Updater.Apply(newer, "AAAA", false));
    }
}
