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
    private static readonly Dictionary<string, string> Hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase){{ "NATI_ACCOUNTS.ps1", "596663d845658b8d51dd9135b1526f5abf8df255a017fb4f654cb580878c463b" }, { "NATI_LOGO.ico", "c29ab6ab560404c87179a15b394ccfee4883f09a939fdf827cdc198a49495a46" }, { "NATI_LOGO.png", "2db9a00c8163b51f8f24dd76b40a938085f44af50815c6f5a7eb49a0b5414d14" }, { "NATI_STARTUP.ps1", "7762502cabf0b6c6ed0f1599382c45e74973d587ecde8bd5b47883adb6c914d5" }, { "NATI_SECURITY_V5.ps1", "f990917ed6365278f729abaa24dd4d94bba65a95debafcd2413bf56cbfff9f31" }, { "NATI_BETA_FOUNDATION.ps1", "5db385de0a9d45052e821eab5b35ec0c1ef01b9eb10040bddd6bec664f32ccf0" }, { "NATI_BETA_SUPPORT.ps1", "bf991301835eb8cc7dd39f8c1edc048e4840aea4392a5b474565e9150d3823fc" }, { "NATI_LOCAL_SERVER_V1.ps1", "43d0f104f0371801bc9bab01842f7424306e34f0ee9edfa4a295fbd99983c513" }, { "NATI_LOCAL_AGENT_V2.ps1", "2599edc754844fd49383ce9282c1885b823bbe83213aa9dc3ed8655e3d82d243" }, { "NATI_ORCHESTRATOR_V5_1.ps1", "2969b03d6fa20a217421936aa1e921d8cd3f82cf4a365e34dda209845bfb9db8" }, { "NATI_OAUTH_PKCE_V5.ps1", "5595fbabacd1ab96a85a72562270d6dce504cf555a7da5d5efc16fea7799a864" }, { "NATI_CORE_CONTRACTS_V5.ps1", "e6a82a6e36c691ac51df499d14a416a3a33080b14e6ca6e6a6d5509c8f4bdf8e" }, { "NATI_EXECUTION_GATE_V6.ps1", "14a33596ba6ebcc9d04924bc53f32644fee4e0b384466614f49ae4f6f8e91da0" }, { "NATI_GMAIL_DRAFT_ADAPTER_V6.ps1", "63b7add6118e7e47ffad0dba3cac67073689349a388d54b3b2c9cfe20c13b0a8" }, { "NATI_CLICKUP_TASK_ADAPTER_V6.ps1", "00cc0a96c872709c8a37dd7eab7bc9f8d42fb2f9697f589ca785b1b6b4a4a3cc" }, { "NATI_CONNECTORS_READ_ONLY_V5.ps1", "3560c61b21fbf6616103b81e3e51cdc3e6d6b679933b82f0104b6e987bb71f72" }, { "NATI_CONNECTOR_REGISTRY_V5_1.json", "1c8ec854d1018f8395feb4099184edee6f13312291ef0dcca2b77f3b6b90974e" }, { "NATI_V5_MVP.ps1", "224215021196814e47378da234c68d2cbba124220d89d79b110cde88578cf80b" }, { "CLICKUP_OAUTH_SERVICE\\NATI_CLICKUP_OAUTH_CLIENT.ps1", "e86846fb197970bc2e262e450f733752313cfa3ad3680c7f6399b4f10a561deb" }, { "NATI_V5_CONNECTORS_SPEC.json", "ca3d163bab055381827226140568f3bef7eaac187cebd76878e0b63e9e442356" }};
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
            mutex = new Mutex(false, "Local\\NATI.Desktop." + WindowsIdentity.GetCurrent().User.Value);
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
                if (exception is RuntimeException runtimeException) { ErrorRecord error = runtimeException.ErrorRecord; code = code + ";CATEGORY=" + error.CategoryInfo.Category + ";LINE=" + (error.InvocationInfo == null ? 0 : error.InvocationInfo.ScriptLineNumber); }
                File.WriteAllText(Path.Combine(testRoot, "nati-host-check.txt"), code);
            }
            else MessageBox.Show("A NATI nao conseguiu iniciar. Verifique se outra instancia utiliza o servico local. Codigo: " + code, "NATI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally { StopService(); DisposeHost(host); if (owned) mutex.ReleaseMutex(); if (mutex != null) mutex.Dispose(); }
    }
}
