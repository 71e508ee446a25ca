# Stands in for the Windows-only PowerShell cmdlets that EvteZo's scripts call (modules Appx,
# Dism, ScheduledTasks, DeliveryOptimization, Microsoft.PowerShell.Management's
# Checkpoint-Computer/Get-HotFix/*-Service, Microsoft.PowerShell.Security's
# Get-AuthenticodeSignature), none of which exist in PowerShell 7 on Linux.
# Each records its call (cmdlet name and bound parameters) in $env:EVTEZO_STUB_LOG and returns
# nothing, as on a Windows with nothing extra installed (a Get- finds no objects).
# Not emulated: the registry provider (HKLM:, HKCU:, Registry::...) is absent on Linux, so
# New-Item/New-ItemProperty/Set-ItemProperty on registry paths fail there and Get-ChildItem finds nothing.
#
# Log line: <cmdlet><TAB>-Param<TAB>value...; switches are written as -Name (or -Name:False),
# arrays joined with ','; backslash, tab, CR, LF inside a field are written as \\ \t \r \n.

function Write-StandInCall([string]$Command, [System.Collections.IDictionary]$Bound) {
    $log = $env:EVTEZO_STUB_LOG
    if ([string]::IsNullOrEmpty($log)) { return }
    $fields = [System.Collections.Generic.List[string]]::new()
    $fields.Add($Command)
    $rest = @()
    foreach ($key in $Bound.Keys) {
        $value = $Bound[$key]
        if ($key -eq 'Rest') { $rest = @($value); continue }
        if ($value -is [System.Management.Automation.SwitchParameter]) {
            $fields.Add($(if ($value.IsPresent) { "-$key" } else { "-${key}:False" }))
            continue
        }
        $fields.Add("-$key")
        $fields.Add((@($value) | ForEach-Object { [string]$_ }) -join ',')
    }
    foreach ($r in $rest) { $fields.Add([string]$r) }
    $escaped = foreach ($f in $fields) { $f.Replace('\', '\\').Replace("`t", '\t').Replace("`r", '\r').Replace("`n", '\n') }
    [System.IO.File]::AppendAllText($log, ($escaped -join "`t") + "`n")
}

# Appx
function Get-AppxPackage {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string[]]$Name, [Parameter(Position = 1)][string]$Publisher,
        [switch]$AllUsers, [string]$User, [string]$PackageTypeFilter,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Remove-AppxPackage {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)][Alias('PackageFullName')][string]$Package,
        [switch]$AllUsers, [string]$User, [switch]$PreserveApplicationData,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Get-AppxProvisionedPackage {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$Online, [string]$Path, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Remove-AppxProvisionedPackage {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$Online, [string]$Path, [Parameter(ValueFromPipelineByPropertyName)][string]$PackageName,
        [switch]$AllUsers, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}

# ScheduledTasks
function Get-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string[]]$TaskName, [Parameter(Position = 1)][string[]]$TaskPath,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Disable-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string]$TaskName, [Parameter(Position = 1)][string]$TaskPath,
        [Parameter(ValueFromPipeline)]$InputObject, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Register-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string]$TaskName, [Parameter(Position = 1)][string]$TaskPath,
        $Action, $Trigger, $Settings, $Principal, [string]$Description, [string]$User, [string]$Password,
        [string]$RunLevel, [string]$Xml, [Parameter(ValueFromPipeline)]$InputObject, [switch]$Force,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Unregister-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string[]]$TaskName, [Parameter(Position = 1)][string[]]$TaskPath,
        [Parameter(ValueFromPipeline)]$InputObject, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function New-ScheduledTaskTrigger {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$AtLogOn, [switch]$AtStartup, [switch]$Daily, [switch]$Weekly, [switch]$Once, $At,
        [string[]]$DaysOfWeek, $RandomDelay, [string]$User, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function New-ScheduledTaskAction {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string]$Execute, [Parameter(Position = 1)][string]$Argument,
        [string]$WorkingDirectory, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function New-ScheduledTaskPrincipal {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string]$UserId, [string]$GroupId, [string]$LogonType, [string]$RunLevel,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function New-ScheduledTaskSettingsSet {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$StartWhenAvailable, [switch]$AllowStartIfOnBatteries, [switch]$DontStopIfGoingOnBatteries,
        [string]$MultipleInstances, [switch]$Hidden, $ExecutionTimeLimit,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}

# System restore, optional features, hotfixes, Delivery Optimization
function Checkpoint-Computer {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string]$Description, [Parameter(Position = 1)][string]$RestorePointType,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Get-WindowsOptionalFeature {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$Online, [string]$Path, [string]$FeatureName, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Disable-WindowsOptionalFeature {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$Online, [string]$Path, [Parameter(ValueFromPipelineByPropertyName)][string[]]$FeatureName,
        [switch]$NoRestart, [switch]$Remove, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Enable-WindowsOptionalFeature {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$Online, [string]$Path, [Parameter(ValueFromPipelineByPropertyName)][string[]]$FeatureName,
        [switch]$NoRestart, [switch]$All, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Get-HotFix {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0)][string[]]$Id, [string[]]$ComputerName, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Delete-DeliveryOptimizationCache {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([switch]$Force, [switch]$IncludePinnedFiles, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}

# Services and signatures (absent from PowerShell 7 on Linux)
function Get-Service {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string[]]$Name, [string[]]$DisplayName,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Stop-Service {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string[]]$Name,
        [Parameter(ValueFromPipeline)]$InputObject, [switch]$Force, [switch]$NoWait,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Set-Service {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string]$Name, [string]$StartupType,
        [string]$Status, [Parameter(ValueFromPipeline)]$InputObject, [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}
function Get-AuthenticodeSignature {
    [CmdletBinding(SupportsShouldProcess, PositionalBinding = $false)]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string[]]$FilePath, [string[]]$LiteralPath,
        [Parameter(ValueFromRemainingArguments)]$Rest)
    process { Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters }
}

# COM: PowerShell 7 on Linux has no COM, so New-Object -ComObject fails there. This New-Object
# hands every .NET type to the real cmdlet; for -ComObject WScript.Shell it records the call and
# returns a stand-in shell whose CreateShortcut gives an empty shortcut (as for a new .lnk) and
# whose Save() records the shortcut's fields and writes no file. Other COM classes are refused
# as not registered.
function New-Object {
    [CmdletBinding(DefaultParameterSetName = 'Net')]
    param([Parameter(ParameterSetName = 'Net', Mandatory, Position = 0)][string]$TypeName,
        [Parameter(ParameterSetName = 'Net', Position = 1)][Alias('Args')][object[]]$ArgumentList,
        [Parameter(ParameterSetName = 'Com', Mandatory)][string]$ComObject,
        [System.Collections.IDictionary]$Property, [switch]$Strict)
    if ($PSCmdlet.ParameterSetName -eq 'Net') { return Microsoft.PowerShell.Utility\New-Object @PSBoundParameters }
    Write-StandInCall $MyInvocation.MyCommand.Name $PSBoundParameters
    if ($ComObject -ne 'WScript.Shell') { throw "Retrieving the COM class factory for component '$ComObject' failed: the class is not registered." }
    $shell = [pscustomobject]@{}
    $shell | Add-Member -MemberType ScriptMethod -Name CreateShortcut -Value {
        param([string]$Path)
        $link = [pscustomobject]@{ FullName = $Path; TargetPath = ''; Arguments = ''; WorkingDirectory = ''; IconLocation = ''; Description = ''; WindowStyle = 1; Hotkey = '' }
        $link | Add-Member -MemberType ScriptMethod -Name Save -Value {
            Write-StandInCall 'WScript.Shell.Shortcut.Save' ([ordered]@{ FullName = $this.FullName; TargetPath = $this.TargetPath; Arguments = $this.Arguments; IconLocation = $this.IconLocation })
        }
        $link
    }
    $shell
}
