# NATI_STARTUP.ps1: prepara a sessao da NATI (seguranca, token do servico local, servico local) e abre a janela.
param([switch]$NoInterface)

. ([NatiRuntime]::Script('NATI_SECURITY_V5.ps1'))

# O token desta abertura fica no estado do usuario, onde o servico local o le, e vai em $headers a cada chamada.
$natiState = Join-Path $env:LOCALAPPDATA 'NATI'
[void][IO.Directory]::CreateDirectory($natiState)
$headers = @{ 'X-NATI-Token' = [Guid]::NewGuid().ToString('N') }
[IO.File]::WriteAllText((Join-Path $natiState 'local-api.token'), $headers['X-NATI-Token'])

# Atalho para a NATI na area de trabalho, sem COM: um atalho de internet para o executavel.
function Install-NatiDesktopShortcut {
    $desktop = [Environment]::GetFolderPath('Desktop', 'Create')
    $target = (New-Object Uri ([NatiRuntime]::Executable)).AbsoluteUri
    [IO.File]::WriteAllText((Join-Path $desktop 'NATI.url'), "[InternetShortcut]`r`nURL=$target`r`n")
}

[NatiRuntime]::StartService()
while ($true) {
    if (-not [NatiRuntime]::ServiceHealthy()) { throw 'LOCAL_SERVICE_STOPPED' }
    try { $null = Invoke-RestMethod 'http://127.0.0.1:18767/selftest' -Headers $headers -TimeoutSec 5; break }
    catch { Start-Sleep -Milliseconds 200 }
}

if (-not $NoInterface) { . ([NatiRuntime]::Script('NATI_V5_MVP.ps1')) }
