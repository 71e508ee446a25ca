# Manifest of the stand-in for Windows-only cmdlets (see WindowsStandIn.psm1); the explicit list
# lets PowerShell auto-load the module from PSModulePath when one of these names is called.
@{
    RootModule        = 'WindowsStandIn.psm1'
    ModuleVersion     = '1.0.0'
    GUID              = 'a7c3e0d2-5b1f-4e8a-9c6d-2f4b8e1a0c37'
    FunctionsToExport = @(
        'Get-AppxPackage', 'Remove-AppxPackage', 'Get-AppxProvisionedPackage', 'Remove-AppxProvisionedPackage',
        'Get-ScheduledTask', 'Disable-ScheduledTask', 'Register-ScheduledTask', 'Unregister-ScheduledTask',
        'New-ScheduledTaskTrigger', 'New-ScheduledTaskAction', 'New-ScheduledTaskPrincipal', 'New-ScheduledTaskSettingsSet',
        'Checkpoint-Computer', 'Get-WindowsOptionalFeature', 'Disable-WindowsOptionalFeature', 'Enable-WindowsOptionalFeature',
        'Get-HotFix', 'Delete-DeliveryOptimizationCache', 'Get-Service', 'Stop-Service', 'Set-Service',
        'Get-AuthenticodeSignature', 'New-Object')
    CmdletsToExport   = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
