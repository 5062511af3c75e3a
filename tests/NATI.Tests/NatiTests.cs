using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

// Every start takes the one local service port and the one NATI mutex.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NatiTests
{
    const string Service = "http://127.0.0.1:18767/";
    const string PolicyStop = "NATI_START_FAILED;CATEGORY=OperationStopped;LINE=2";

    // NATI as its users start it: this folder's build, on the display and environment the tests run in.
    static Process Start(string testRoot, params string[] args)
    {
        // A fresh HOME per start keeps each run's token, shortcut and state apart and readable by
        // the test.
        string home = Directory.CreateTempSubdirectory("NatiHome-").FullName;
        var info = new ProcessStartInfo(Path.Combine(NatiRuntime.Root, "NATI"), args);
        info.Environment["HOME"] = home;
        info.Environment["LOCALAPPDATA"] = Path.Combine(home, "AppData");
        // The child inherits this process's environment, so NATI_TEST_ROOT is removed explicitly
        // when a run should have none.
        if (testRoot == null) info.Environment.Remove("NATI_TEST_ROOT"); else info.Environment["NATI_TEST_ROOT"] = testRoot;
        return Process.Start(info);
    }

    /// <summary>
    /// The two-minute bound turns a hang into a failed assertion instead of a stalled run.
    /// </summary>
    static int Exit(Process nati) { Assert.True(nati.WaitForExit(120000)); return nati.ExitCode; }
    static string NewTestRoot() { return Path.Combine(Path.GetTempPath(), "NatiValidation-" + Guid.NewGuid().ToString("N")); }
    static void Tool(string command) { Assert.True(Process.Start("sh", new[] { "-c", command }).WaitForExit(60000)); }

    static HttpResponseMessage Get(string path, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Service + path);
        if (token != null) request.Headers.Add("X-NATI-Token", token);
        return new HttpClient().Send(request);
    }

    static PowerShell Components(string script)
    {
        var ps = PowerShell.Create();
        // Stop turns non-terminating script errors into exceptions from Invoke.
        ps.AddScript("$ErrorActionPreference='Stop';" + script);
        return ps;
    }

    [Fact]
    public void RefusesOtherArgumentsAndMisplacedTestRoots()
    {
        Assert.Equal(2, Exit(Start(null, "--help")));
        Assert.Equal(2, Exit(Start(NewTestRoot(), "--selftest", "--selftest")));
        Assert.Equal(3, Exit(Start(null, "--selftest")));
        // A test root must be a NatiValidation- folder; any other name, like no root at all, exits
        // with 3.
        Assert.Equal(3, Exit(Start(Path.Combine(Path.GetTempPath(), "Other-" + Guid.NewGuid().ToString("N")), "--selftest")));
    }

    [Fact]
    public void SelfTestPassesTheComponentsAndStopsAtTheExecutionPolicy()
    {
        string root = NewTestRoot();
        Assert.Equal(1, Exit(Start(root, "--selftest")));
        Assert.Equal(PolicyStop, File.ReadAllText(Path.Combine(root, "nati-host-check.txt")));
    }

    [Fact]
    public void StartFailsWhenTheLocalServiceCannotListen()
    {
        // Holding the port makes listening fail; the code must differ from PolicyStop, so the
        // failure comes from the listener and not the policy.
        var other = new TcpListener(IPAddress.Loopback, 18767);
        other.Start();
        try
        {
            string root = NewTestRoot();
            Assert.Equal(1, Exit(Start(root, "--selftest")));
            string code = File.ReadAllText(Path.Combine(root, "nati-host-check.txt"));
            Assert.StartsWith("NATI_START_FAILED;", code);
            Assert.NotEqual(PolicyStop, code);
        }
        finally { other.Stop(); }
    }

    [Fact]
    public void StartShowsTheWindowServesAndEndsWhenItCloses()
    {
        Process nati = Start(null);
        string home = nati.StartInfo.Environment["HOME"];
        // The token is read only after a window titled exactly NATI exists.
        Tool("timeout 90 xdotool search --sync --name '^NATI$'");
        try
        {
            string token = File.ReadAllText(Path.Combine(home, "AppData", "NATI", "local-api.token"));
            HttpResponseMessage selftest = Get("selftest", token);
            Assert.Equal(HttpStatusCode.OK, selftest.StatusCode);
            Assert.Equal("PASS", JsonDocument.Parse(selftest.Content.ReadAsStream()).RootElement.GetProperty("status").GetString());
            Assert.Equal(HttpStatusCode.Unauthorized, Get("selftest", null).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Get("other", token).StatusCode);
            Assert.Contains("URL=" + new Uri(NatiRuntime.Executable).AbsoluteUri, File.ReadAllText(Path.Combine(home, "Desktop", "NATI.url")));
            // A second start while the first is still running must be refused with 4, not serve
            // alongside it.
            Assert.Equal(4, Exit(Start(NewTestRoot(), "--selftest")));
        }
        finally { Tool("wmctrl -c NATI"); }
        Assert.Equal(0, Exit(nati));
        // After the window closes the port must refuse connections, which surfaces as a
        // SocketException.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 18767));
    }

    [Fact]
    public void EveryComponentLoadsEmbeddedWithItsDigest()
    {
        var hashes = (Dictionary<string, string>)typeof(NatiRuntime).GetField("Hashes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal(20, hashes.Count);
        foreach (KeyValuePair<string, string> component in hashes)
        {
            // No component may sit on disk beside the build; each must come from its embedded
            // resource.
            Assert.False(File.Exists(Path.Combine(NatiRuntime.Root, component.Key)));
            Assert.Equal(component.Value, NatiRuntime.Digest(NatiRuntime.Resource(component.Key)));
        }
    }

    [Fact]
    public void RefusesWhatIsNotAComponent()
    {
        Assert.Equal("UNKNOWN_COMPONENT", Assert.Throws<InvalidOperationException>(() => NatiRuntime.Resource("NATI_MISSING.ps1")).Message);
        Assert.Equal("COMPONENT_OUTSIDE_APPLICATION", Assert.Throws<InvalidOperationException>(() => NatiRuntime.Resource("../NATI_STARTUP.ps1")).Message);
        // A sibling folder whose name merely starts with Root must still count as outside, so the
        // containment check cannot be a plain string prefix test.
        Assert.Equal("COMPONENT_OUTSIDE_APPLICATION", Assert.Throws<InvalidOperationException>(() => NatiRuntime.Text(NatiRuntime.Root + "-other/NATI_STARTUP.ps1")).Message);
        Assert.Equal("NOT_SCRIPT_COMPONENT", Assert.Throws<InvalidOperationException>(() => NatiRuntime.Script("NATI_CONNECTOR_REGISTRY_V5_1.json")).Message);
        Assert.True(NatiRuntime.Exists(Path.Combine(NatiRuntime.Root, "NATI_STARTUP.ps1")));
        Assert.False(NatiRuntime.Exists("../NATI_STARTUP.ps1"));
    }

    [Fact]
    public void SecurityStateIsReadOnlyAndEmptyOnAFirstRun()
    {
        string state = Directory.CreateTempSubdirectory("NatiState-").FullName;
        // This changes the test process's own environment, which the in-process runspace reads and
        // later tests also see.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", state);
        using PowerShell ps = Components(". ([NatiRuntime]::Script('NATI_SECURITY_V5.ps1'));$f=Get-NatiMutationFlags;" +
            "$f.READ_ONLY;$f.GENERIC_WRITE;$f.DELETE;$f.EMAIL_SEND;Test-NatiSecureValue 'google.web.oauth.token';Test-NatiSecureValue 'clickup.token'");
        Assert.Equal(new object[] { true, false, false, false, false, false }, ps.Invoke().Select(value => value.BaseObject));
        Directory.CreateDirectory(Path.Combine(state, "NATI", "secure"));
        File.WriteAllText(Path.Combine(state, "NATI", "secure", "clickup.token"), "stored");
        // Clearing commands reruns only the new script while the dot-sourced functions stay
        // loaded.
        ps.Commands.Clear();
        Assert.True((bool)ps.AddScript("Test-NatiSecureValue 'clickup.token'").Invoke()[0].BaseObject);
    }

    [Fact]
    public void UiTestModeLeavesTheWindowBuiltAndUnshown()
    {
        using PowerShell ps = Components(". ([NatiRuntime]::Script('NATI_V5_MVP.ps1')) -UiTestMode;$form");
        var form = (Form)ps.Invoke()[0].BaseObject;
        Assert.Equal("NATI", form.Text);
        Assert.False(form.IsDisposed || form.Visible);
        form.Dispose();
    }
}
