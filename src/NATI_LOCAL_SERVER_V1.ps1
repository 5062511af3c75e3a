# NATI_LOCAL_SERVER_V1.ps1: servico local da NATI em http://127.0.0.1:18767/, so para quem traz o token desta abertura.
. ([NatiRuntime]::Script('NATI_SECURITY_V5.ps1'))

$token = [IO.File]::ReadAllText((Join-Path (Join-Path $env:LOCALAPPDATA 'NATI') 'local-api.token'))
$listener = New-Object Net.HttpListener
$listener.Prefixes.Add('http://127.0.0.1:18767/')
[NatiRuntime]::RegisterListener($listener)
$listener.Start()

# GetContext falha quando a NATI para o listener, e o script termina.
while ($listener.IsListening) {
    $context = $listener.GetContext()
    $status = 200
    if ($context.Request.Headers['X-NATI-Token'] -ne $token) { $status = 401; $body = @{ status = 'UNAUTHORIZED' } }
    elseif ($context.Request.HttpMethod -eq 'GET' -and $context.Request.Url.AbsolutePath -eq '/selftest') {
        $checks = [ordered]@{}
        foreach ($name in [NatiRuntime].Assembly.GetManifestResourceNames()) {
            try { $null = [NatiRuntime]::Resource($name); $checks[$name] = 'PASS' } catch { $checks[$name] = 'FAIL' }
        }
        $flags = Get-NatiMutationFlags
        $checks['MUTATION_FLAGS'] = if ($flags.READ_ONLY -and -not ($flags.GENERIC_WRITE -or $flags.DELETE -or $flags.EMAIL_SEND)) { 'PASS' } else { 'FAIL' }
        $body = @{ status = if ($checks.Values -contains 'FAIL') { 'FAIL' } else { 'PASS' }; checks = $checks }
    }
    else { $status = 404; $body = @{ status = 'NOT_FOUND' } }
    $bytes = [Text.Encoding]::UTF8.GetBytes(($body | ConvertTo-Json -Depth 4))
    $context.Response.StatusCode = $status
    $context.Response.ContentType = 'application/json; charset=utf-8'
    $context.Response.OutputStream.Write($bytes, 0, $bytes.Length)
    $context.Response.Close()
}
