using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class NatiRuntime
{
    private static readonly Assembly ApplicationAssembly = Assembly.GetExecutingAssembly();
    /// <summary>
    /// Keys are paths relative to Root, compared case-insensitively, and double as manifest
    /// resource names. Values are lowercase hex SHA-256 digests of the embedded bytes. A component
    /// missing from this table is rejected by Resource and reported absent by Exists.
    /// </summary>
    private static readonly Dictionary<string, string> Hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase){{ "NATI_ACCOUNTS.ps1", "483a19cb99fec965b0782078ae26dca5b0955cf2fb03a9a3df313ab8b66f81a4" }, { "NATI_LOGO.ico", "26ed2f63b9bbda82fc8011f54f3a45f88d9dee525f226750d48bf4f97cc23719" }, { "NATI_LOGO.png", "5511869ea3dfeb86faeca8274b2600b4a0d9b32776a15d917128154307372927" }, { "NATI_STARTUP.ps1", "1231e28664f3b657febdcd827d7dad976b5d5dc5ee9aea0ea993ce2c011081a9" }, { "NATI_SECURITY_V5.ps1", "24d632cfa45d8d4804761f70ed7515dca5f31544d067a01c790abc2ed52db1d6" }, { "NATI_BETA_FOUNDATION.ps1", "aaf40413b57b070fe08d77a7f4539a594d182071c240e57ac8e3497c74ee9bb7" }, { "NATI_BETA_SUPPORT.ps1", "77aa09cf2473a76185a76becad38443b1e6a21b838a3ae9d771165e6f314fc06" }, { "NATI_LOCAL_SERVER_V1.ps1", "6e0d6becf1a2621648fc9ed069f13e10b3cccff0606c087721c7fd77f8d59904" }, { "NATI_LOCAL_AGENT_V2.ps1", "c77366c85c7db7505026b923c39c532e89c932ab168619fb354cabf412b758ee" }, { "NATI_ORCHESTRATOR_V5_1.ps1", "0cde57c0a8e55da5cff7f1f4be55f1676c258bc5a64ef66bf73f47ab2968aa4a" }, { "NATI_OAUTH_PKCE_V5.ps1", "07cba8b12b17f18a659e85dbee1b5971f8aa45866ce5ad8e7483d84610b8fa1f" }, { "NATI_CORE_CONTRACTS_V5.ps1", "42f9cf0510ad29a8e329f4fd1001638f79d8dc8dffa1c8c627c515f321f4a9f2" }, { "NATI_EXECUTION_GATE_V6.ps1", "4bfdfc27e7b83f6657f774f6a7aad92d342d79251107220538165a01b7c03d3a" }, { "NATI_GMAIL_DRAFT_ADAPTER_V6.ps1", "b7d8ed611c787312abd3be69329e22f123defb43d76024e7f8fa2fab058a611f" }, { "NATI_CLICKUP_TASK_ADAPTER_V6.ps1", "38ed75854e139d3fb22c3e3ac797a01f1fdc045bc808122fb2833b0a0f7bed24" }, { "NATI_CONNECTORS_READ_ONLY_V5.ps1", "cebe8ece61e3dc600c1c80cbd9582ddba4690f80a0a86c6e6d844cd258469cbf" }, { "NATI_CONNECTOR_REGISTRY_V5_1.json", "6de972e85f4a9d0e39f20055bcd244b1b12824a9fd6fca11e8a583ce19e0fde7" }, { "NATI_V5_MVP.ps1", "175c194bdb7b0eae34f17078c8ad664554f439adcb6dcd4b12dcc2f7fdcd5c68" }, { "CLICKUP_OAUTH_SERVICE\\NATI_CLICKUP_OAUTH_CLIENT.ps1", "4e70a17c20cb4cc6801adc1e7d7964c944e7fcee8d76f6d6483db710a8e99203" }, { "NATI_V5_CONNECTORS_SPEC.json", "4e408f6aca483b57e28378835e4c9bdad01ffc02566a3fa225d7be55d6dfaeca" }};
    private static PowerShell Service;
    private static IAsyncResult ServiceResult;
    private static HttpListener Listener;

    public static string Root { get { return Path.GetDirectoryName(ApplicationAssembly.Location); } }
    public static string Executable { get { return ApplicationAssembly.Location; } }
    public static string Digest(byte[] bytes)
    {
        // BitConverter yields "AB-CD-…", so dashes are removed and the result lowercased to match
        // the 64-character table values.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private static string Name(string path)
    {
        // The prefix ends with a separator, so a sibling folder whose name merely starts with
        // Root's name is still refused. Root\CLICKUP_OAUTH_SERVICE\NATI_CLICKUP_OAUTH_CLIENT.ps1
        // yields the key "CLICKUP_OAUTH_SERVICE\NATI_CLICKUP_OAUTH_CLIENT.ps1".
        string full = Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(Root, path));
        string prefix = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("COMPONENT_OUTSIDE_APPLICATION");
        return full.Substring(prefix.Length);
    }

    public static bool Exists(string path)
    {
        // A path outside Root reports false instead of throwing. Only the table is consulted, not
        // whether the resource is embedded.
        try { return Hashes.ContainsKey(Name(path)); }
        catch { return false; }
    }

    public static byte[] Resource(string name)
    {
        name = Name(name);
        if (!Hashes.ContainsKey(name)) throw new InvalidOperationException("UNKNOWN_COMPONENT");
        // Bytes come from the assembly manifest, never from disk. Every call rereads and rehashes
        // them.
        using (Stream stream = ApplicationAssembly.GetManifestResourceStream(name)) using (MemoryStream memory = new MemoryStream())
        {
            if (stream == null) throw new InvalidOperationException("MISSING_COMPONENT");
            stream.CopyTo(memory); byte[] bytes = memory.ToArray();
            if (Digest(bytes) != Hashes[name]) throw new InvalidOperationException("COMPONENT_HASH_MISMATCH");
            return bytes;
        }
    }
    /// <summary>
    /// UTF8.GetString keeps a leading byte-order mark as U+FEFF, which would otherwise reach the
    /// script parser.
    /// </summary>
    public static string Text(string path) { return Encoding.UTF8.GetString(Resource(path)).TrimStart('\uFEFF'); }
    public static ScriptBlock Script(string path) { if (!path.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("NOT_SCRIPT_COMPONENT"); return ScriptBlock.Create(Text(path)); }
    /// <summary>
    /// Image.FromStream needs its stream for the image's lifetime. Copying into a new Bitmap lets
    /// both be disposed here.
    /// </summary>
    public static Image Logo() { using (MemoryStream stream = new MemoryStream(Resource("NATI_LOGO.png"))) using (Image image = Image.FromStream(stream)) return new Bitmap(image); }
    private static PowerShell Host()
    {
        Runspace space = RunspaceFactory.CreateRunspace();
        // STA plus ReuseThread keeps every Invoke on one STA thread, which Windows Forms created
        // by the scripts requires.
        space.ApartmentState = ApartmentState.STA;
        space.ThreadOptions = PSThreadOptions.ReuseThread;
        space.Open();
        PowerShell ps = PowerShell.Create();
        ps.Runspace = space;
        // These preferences persist in the runspace for all later scripts. 'Stop' turns
        // non-terminating errors into exceptions.
        ps.AddScript("$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';[Net.ServicePointManager]::SecurityProtocol=[Net.SecurityProtocolType]::Tls12").Invoke();
        // Without clearing, the next Invoke would rerun the setup script.
        ps.Commands.Clear();
        return ps;
    }

    private static void Run(PowerShell ps, string command)
    {
        ps.Commands.Clear(); ps.Streams.Error.Clear(); ps.AddScript(command); ps.Invoke();
        if (ps.HadErrors) throw new InvalidOperationException("SCRIPT_EXECUTION_FAILED");
    }

    private static void DisposeHost(PowerShell ps)
    {
        if (ps == null) return;
        Runspace space = ps.Runspace;
        ps.Dispose();
        space.Dispose();
    }

    public static void RegisterListener(HttpListener listener) { Listener = listener; }
    public static void StartService()
    {
        if (Service != null) throw new InvalidOperationException("SERVICE_ALREADY_STARTED");
        Service = Host();
        Service.AddScript(". ([NatiRuntime]::Script('NATI_LOCAL_SERVER_V1.ps1'))");
        // BeginInvoke returns at once. The server script keeps running, and its completion is what
        // ServiceHealthy reports as unhealthy.
        ServiceResult = Service.BeginInvoke();
    }
    public static bool ServiceHealthy() { return ServiceResult != null && !ServiceResult.IsCompleted; }
    private static void StopService()
    {
        // The listener is stopped before the pipeline so a pending wait for a request returns.
        // Exceptions are ignored so shutdown always reaches disposal.
        try { if (Listener != null && Listener.IsListening) Listener.Stop(); } catch { }
        if (Service != null)
        {
            try { Service.Stop(); } catch { }
            try { Service.EndInvoke(ServiceResult); } catch { }
            DisposeHost(Service); Service = null;
        }
        if (Listener != null) { Listener.Close(); Listener = null; }
    }
    [STAThread]
    public static int Main(string[] args)
    {
        // Only no arguments or exactly "--selftest" are accepted. Anything else exits with code 2.
        bool selfTest = args.Length == 1 && args[0] == "--selftest";
        if (args.Length > 0 && !selfTest) return 2;
        string testRoot = null; PowerShell host = null; Mutex mutex = null; bool owned = false;
        try
        {
            if (selfTest)
            {
                testRoot = Environment.GetEnvironmentVariable("NATI_TEST_ROOT");
                // The test root must lie under the temp path with a "NatiValidation-" prefix, else
                // exit code 3. Redirecting LOCALAPPDATA makes scripts keep their state there,
                // giving an empty first run.
                if (string.IsNullOrEmpty(testRoot) || !Path.GetFullPath(testRoot).StartsWith(Path.Combine(Path.GetTempPath(), "NatiValidation-"), StringComparison.OrdinalIgnoreCase)) return 3;
                Directory.CreateDirectory(testRoot);
                Environment.SetEnvironmentVariable("LOCALAPPDATA", testRoot);
            }
            // Keyed by the user's SID in the session-local namespace, so one instance per user per
            // session.
            string instanceName = "Local\\NATI.Desktop." + WindowsIdentity.GetCurrent().User.Value;
            mutex = new Mutex(false, instanceName);
            // WaitOne(0) never blocks. An abandoned mutex still grants ownership, so a crashed
            // earlier instance does not lock the user out.
            try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) { if (!selfTest) MessageBox.Show("A NATI ja esta aberta nesta sessao.", "NATI"); return 4; }
            // Every component is verified before any script runs. One mismatch fails startup.
            foreach (string name in Hashes.Keys) Resource(name);
            host = Host();
            Run(host, ". ([NatiRuntime]::Script('NATI_STARTUP.ps1')) -NoInterface");
            if (selfTest)
            {
                Run(host, @"
if((Get-ExecutionPolicy) -ne 'Restricted'){throw 'TEST_REQUIRES_RESTRICTED'}
$flags=Get-NatiMutationFlags
if(-not $flags.READ_ONLY -or $flags.GENERIC_WRITE -or $flags.DELETE -or $flags.EMAIL_SEND){throw 'SECURITY_FLAGS'}
if(Test-NatiSecureValue 'google.web.oauth.token'){throw 'FIRST_RUN_GOOGLE_NOT_EMPTY'}
if(Test-NatiSecureValue 'clickup.token'){throw 'FIRST_RUN_CLICKUP_NOT_EMPTY'}
$result=Invoke-RestMethod 'http://127.0.0.1:18767/selftest' -Headers $headers -TimeoutSec 20
$result|ConvertTo-Json -Depth 12|Set-Content -LiteralPath (Join-Path $env:LOCALAPPDATA 'nati-selftest.json') -Encoding UTF8
if($result.status -ne 'PASS'){throw 'REGRESSION_FAILED'}
. ([NatiRuntime]::Script('NATI_V5_MVP.ps1')) -UiTestMode
if($null-eq$form -or $form.IsDisposed){throw 'UI_NOT_CREATED'}
$form.Show();[Windows.Forms.Application]::DoEvents();$form.Close();$form.Dispose()
[IO.File]::WriteAllText((Join-Path $env:LOCALAPPDATA 'nati-host-check.txt'),'RESTRICTED=PASS;FIRST_RUN=PASS;LOCAL_API=PASS;UI=PASS;SINGLE_PROCESS=PASS;NO_EXTRACTION=PASS')
");
            }
            else
            {
                Run(host, "Install-NatiDesktopShortcut; . ([NatiRuntime]::Script('NATI_V5_MVP.ps1'))");
            }
            return 0;
        }
        catch (Exception exception)
        {
            string code = "NATI_START_FAILED";
            if (selfTest)
            {
                if (exception is RuntimeException) { ErrorRecord error = ((RuntimeException)exception).ErrorRecord; code = code + ";CATEGORY=" + error.CategoryInfo.Category + ";LINE=" + (error.InvocationInfo == null ? 0 : error.InvocationInfo.ScriptLineNumber); }
                File.WriteAllText(Path.Combine(testRoot, "nati-host-check.txt"), code);
            }
            else MessageBox.Show("A NATI nao conseguiu iniciar. Verifique se outra instancia utiliza o servico local. Codigo: " + code, "NATI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally { StopService(); DisposeHost(host); if (owned) mutex.ReleaseMutex(); if (mutex != null) mutex.Dispose(); }
    }
}
