# Undoes Register.ps1: unregisters the adapter from AD FS, then takes its assembly, the one beside this
# script, out of the GAC. A failing step is written as an error, which the installer reads as HadErrors.
$ProviderName = 'ADFS-Plugin'
try {
    $ErrorActionPreference = 'Stop'
    Unregister-AdfsAuthenticationProvider -Name $ProviderName -Confirm:$false
    Restart-Service adfssrv
    Add-Type -AssemblyName System.EnterpriseServices
    (New-Object System.EnterpriseServices.Internal.Publish).GacRemove((Join-Path $PSScriptRoot 'ADFS-Plugin.dll'))
}
catch {
    Write-Error $_
}
