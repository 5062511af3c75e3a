# NATI_SECURITY_V5.ps1: estado de seguranca da NATI, as permissoes dos conectores e os valores seguros do usuario.

# READ_ONLY, GENERIC_WRITE, DELETE e EMAIL_SEND como o registro de conectores os define.
function Get-NatiMutationFlags {
    [NatiRuntime]::Text('NATI_CONNECTOR_REGISTRY_V5_1.json') | ConvertFrom-Json
}

# Se um valor seguro com esse nome esta guardado no estado do usuario.
function Test-NatiSecureValue([Parameter(Mandatory = $true)][string]$Name) {
    Test-Path -LiteralPath (Join-Path (Join-Path (Join-Path $env:LOCALAPPDATA 'NATI') 'secure') $Name)
}
