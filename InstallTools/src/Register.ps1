# Registers the AD FS adapter: puts its assembly, and the assemblies beside it that it references, into
# the GAC, from where AD FS loads adapters, registers it with AD FS and records what it registered in
# StateDirectory. A failing step is written as an error, which the installer reads as HadErrors.
param(
    [Parameter(Mandatory = $true)][string]$AssemblyPath,
    [Parameter(Mandatory = $true)][string]$StateDirectory
)
$ProviderName = 'ADFS-Plugin'
try {
    $ErrorActionPreference = 'Stop'
    Add-Type -AssemblyName System.EnterpriseServices
    $publish = New-Object System.EnterpriseServices.Internal.Publish
    $assembly = [System.Reflection.Assembly]::LoadFrom($AssemblyPath)
    foreach ($reference in $assembly.GetReferencedAssemblies()) {
        $path = Join-Path (Split-Path $AssemblyPath) ($reference.Name + '.dll')
        if (Test-Path $path) { $publish.GacInstall($path) }
    }
    $publish.GacInstall($AssemblyPath)
    $assemblyName = $assembly.GetName().FullName
    if (-not [System.Reflection.Assembly]::ReflectionOnlyLoad($assemblyName).GlobalAssemblyCache) {
        throw "$assemblyName could not be put into the GAC."
    }
    $typeName = "ADFS_Plugin.ADFSAdapters.ADFSAdapter, $assemblyName"
    Register-AdfsAuthenticationProvider -TypeName $typeName -Name $ProviderName
    Restart-Service adfssrv
    New-Item -ItemType Directory -Force -Path $StateDirectory | Out-Null
    Set-Content -Path (Join-Path $StateDirectory 'registration.txt') -Value @("Name=$ProviderName", "TypeName=$typeName", "AssemblyPath=$AssemblyPath")
}
catch {
    Write-Error $_
}
