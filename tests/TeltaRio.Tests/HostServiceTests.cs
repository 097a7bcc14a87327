using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32;
using TeltaRio;
using Xunit;

public class HostServiceTests
{
    [Fact]
    public void ProbeReadsTheServiceKeyForEachState()
    {
        const string path = @"Software\TeltaRioTests\Services";
        try
        {
            using (RegistryKey services = Registry.CurrentUser.CreateSubKey(path))
            {
                // The flag alone without the key is NotInstalled or KeyMissing. A DeleteFlag value
                // gives MarkedForDelete whatever the flag.
                Assert.Equal(SvcState.Kind.NotInstalled, HostService.Probe(false, services));
                Assert.Equal(SvcState.Kind.KeyMissing, HostService.Probe(true, services));
                using (RegistryKey k = services.CreateSubKey(HostService.SvcName))
                {
                    Assert.Equal(SvcState.Kind.Ok, HostService.Probe(true, services));
                    k.SetValue("DeleteFlag", 1, RegistryValueKind.DWord);
                }
                Assert.Equal(SvcState.Kind.MarkedForDelete, HostService.Probe(false, services));
                Assert.Equal(SvcState.Kind.MarkedForDelete, HostService.Probe(true, services));
            }
            // A registry that can't be read never makes the service look stuck.
            Assert.Equal(SvcState.Kind.Ok, HostService.Probe(true, null));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\TeltaRioTests", false); }
    }

    [Fact]
    public void HelperAnswersTheAskerAndBroadcastsToEveryPanel()
    {
        string name = "trtest-" + Guid.NewGuid().ToString("N");
        using (var srv = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
        using (var cli = new NamedPipeClientStream(".", name, PipeDirection.InOut))
        {
            var serve = new Thread(() =>
            {
                srv.WaitForConnection();
                // The handler returns a reply line, or null to send nothing back.
                HostService.Serve(srv, l => l == "{\"t\":\"hoststate?\"}" ? "{\"t\":\"hoststate\",\"on\":true}" : null);
            });
            serve.Start();
            cli.Connect(5000);
            var w = new StreamWriter(cli) { AutoFlush = true };
            var r = new StreamReader(cli);
            // A command without a reply sends nothing back; the next line gets its answer.
            w.Write("{\"t\":\"hostnewpw\"}\n{\"t\":\"hoststate?\"}\n");
            Assert.Equal("{\"t\":\"hoststate\",\"on\":true}", r.ReadLine());
            // Broadcast reaches the connected client without a request.
            HostService.Broadcast("{\"t\":\"hoststate\",\"on\":false}");
            Assert.Equal("{\"t\":\"hoststate\",\"on\":false}", r.ReadLine());
            cli.Dispose();
            // Closing the client ends Serve, so the thread exits.
            Assert.True(serve.Join(5000));
        }
    }

    [Fact]
    public void PanelSendsNothingToAPipeItCannotVerify()
    {
        using (var srv = new NamedPipeServerStream(HostService.PipeName, PipeDirection.InOut, 1))
        {
            var lines = new BlockingCollection<string>();
            var pc = new HostService.PipeClient(lines.Add);
            Assert.True(srv.BeginWaitForConnection(null, null).AsyncWaitHandle.WaitOne(10000));
            // Here nothing proves that the pipe's holder is the service's helper (SYSTEM, Program Files).
            Assert.Null(new StreamReader(srv).ReadLine());
            // Instead it reports svcdown to its own listener, stays disconnected and refuses to
            // send.
            Assert.True(lines.TryTake(out string down, 10000));
            Assert.Contains("\"svcdown\":true", down);
            Assert.False(pc.Connected);
            Assert.False(pc.SendNow("{\"t\":\"hostcfg\",\"on\":false}"));
        }
    }

    [Fact]
    public void AProgramFileThatIsAlreadyThereIsLeftAsItWas()
    {
        string p = Path.Combine(Path.GetTempPath(), "prog-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllText(p, "old");
        try
        {
            // Writing over an existing file throws and leaves the contents untouched.
            Assert.ThrowsAny<Exception>(() => DataDirWin.WriteProgFileChecked(p, new byte[] { 1, 2 }));
            Assert.Equal("old", File.ReadAllText(p));
        }
        finally { File.Delete(p); }
    }
}
