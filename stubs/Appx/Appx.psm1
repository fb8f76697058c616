# Stand-in for Windows' app-package deployment cmdlets (the Appx module, and the provisioning part of
# Dism), which PowerShell off Windows lacks. The packages are the lines of the UTF-8 text file named by
# the environment variable APPX_PACKAGE_LIST, one package a line, fields separated by tabs:
#   PackageFullName  Publisher  InstallLocation  flags (any of: framework nonremovable provisioned)
# Name and Version come from the full name (Name_Version_Architecture_ResourceId_PublisherId).
# Lines that are empty or start with # are skipped. Removing a package removes its line.

function Read-PackageList {
    $path = $env:APPX_PACKAGE_LIST
    if (-not $path -or -not (Test-Path -LiteralPath $path)) { return }
    foreach ($line in Get-Content -LiteralPath $path -Encoding UTF8) {
        if (-not $line.Trim() -or $line.StartsWith('#')) { continue }
        $fields = @($line.Split("`t")) + @('', '', '', '')
        $parts = @($fields[0].Split('_')) + @('', '')
        [pscustomobject]@{
            Name            = $parts[0]
            PackageFullName = $fields[0]
            PackageName     = $fields[0]
            Version         = $parts[1]
            Publisher       = $fields[1]
            InstallLocation = $fields[2]
            IsFramework     = $fields[3] -match '\bframework\b'
            NonRemovable    = $fields[3] -match '\bnonremovable\b'
            Provisioned     = $fields[3] -match '\bprovisioned\b'
            Line            = $line
        }
    }
}

# Writes the list back with the line of the given package replaced by $NewLine, or dropped when it is empty.
function Write-PackageList([string] $FullName, [string] $NewLine) {
    $lines = foreach ($line in Get-Content -LiteralPath $env:APPX_PACKAGE_LIST -Encoding UTF8) {
        if ($line.Split("`t")[0] -ne $FullName) { $line } elseif ($NewLine) { $NewLine }
    }
    Set-Content -LiteralPath $env:APPX_PACKAGE_LIST -Value $lines -Encoding UTF8
}

function Get-AppxPackage {
    [CmdletBinding()]
    param([switch] $AllUsers)
    Read-PackageList
}

function Remove-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)] [string] $Package, [switch] $AllUsers)
    $found = Read-PackageList | Where-Object { $_.PackageFullName -eq $Package } | Select-Object -First 1
    if (-not $found) { Write-Error "Deployment failed with HRESULT: 0x80073CF1, Package was not found."; return }
    if ($found.NonRemovable) { Write-Error "Deployment failed with HRESULT: 0x80073CFA, Removal failed. $Package is part of Windows and cannot be uninstalled on a per-user basis."; return }
    Write-PackageList $Package ''
}

function Get-AppxProvisionedPackage {
    [CmdletBinding()]
    param([switch] $Online)
    Read-PackageList | Where-Object { $_.Provisioned }
}

function Remove-AppxProvisionedPackage {
    [CmdletBinding()]
    param([switch] $Online, [Parameter(Mandatory = $true, ValueFromPipelineByPropertyName = $true)] [string] $PackageName)
    process {
        $found = Read-PackageList | Where-Object { $_.PackageFullName -eq $PackageName -and $_.Provisioned } | Select-Object -First 1
        if (-not $found) { Write-Error "The package $PackageName is not provisioned."; return }
        Write-PackageList $PackageName ($found.Line -replace '\s*\bprovisioned\b', '')
    }
}

Export-ModuleMember -Function Get-AppxPackage, Remove-AppxPackage, Get-AppxProvisionedPackage, Remove-AppxProvisionedPackage
