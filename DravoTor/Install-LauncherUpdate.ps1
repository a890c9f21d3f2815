# Installs a downloaded launcher update once the launcher that asked for it has closed.
# The launcher copies this script out of its folder and starts it as
#   powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File Install-LauncherUpdate.ps1 -JobFile <job.json>
# The job names the launcher process (ProcessId, ProcessStartTicks), the Installer with its Sha256
# and Size, the Version, the InstallDirectory and the ResultFile that the launcher reads on its
# next start.
param(
    [Parameter(Mandatory = $true)]
    [string]$JobFile
)

$ErrorActionPreference = 'Stop'
$job = Get-Content -LiteralPath $JobFile -Raw -Encoding UTF8 | ConvertFrom-Json

function Write-Result([bool]$Success, [string]$Message) {
    # Written beside the result file and moved over it, without a byte order mark, as the
    # launcher's own JSON files are.
    $directory = Split-Path -Parent $job.ResultFile
    if ($directory) { New-Item -ItemType Directory -Force -Path $directory | Out-Null }
    $json = [ordered]@{ Success = $Success; Version = [string]$job.Version; Message = $Message } | ConvertTo-Json
    $temporary = "$($job.ResultFile).tmp"
    [System.IO.File]::WriteAllText($temporary, $json, (New-Object System.Text.UTF8Encoding $false))
    Move-Item -LiteralPath $temporary -Destination $job.ResultFile -Force
}

try {
    # The launcher is known by its id and its start time together, so a later process that reuses
    # the id is not waited for.
    $deadline = (Get-Date).AddMinutes(2)
    while ($true) {
        $launcher = Get-Process -Id ([int]$job.ProcessId) -ErrorAction SilentlyContinue
        if (-not $launcher -or $launcher.StartTime.ToUniversalTime().Ticks -ne [int64]$job.ProcessStartTicks) { break }
        if ((Get-Date) -gt $deadline) { throw 'Launcher ยังไม่ปิด จึงยังติดตั้งอัปเดตไม่ได้' }
        Start-Sleep -Milliseconds 500
    }

    # The installer is checked again: it lay in a folder the user can write to.
    $installer = Get-Item -LiteralPath $job.Installer
    if ($installer.Length -ne [int64]$job.Size) { throw 'ขนาดตัวติดตั้งไม่ตรงกับรุ่นที่ลงลายเซ็นไว้ จะไม่ติดตั้งไฟล์นี้' }
    $hash = (Get-FileHash -LiteralPath $job.Installer -Algorithm SHA256).Hash
    if ($hash -ne ([string]$job.Sha256).ToUpperInvariant()) { throw 'SHA-256 ของตัวติดตั้งไม่ถูกต้อง จะไม่ติดตั้งไฟล์นี้' }

    # unins000.exe marks an Inno Setup install, which takes these switches to install silently.
    if (-not (Test-Path -LiteralPath (Join-Path $job.InstallDirectory 'unins000.exe'))) {
        throw 'ไม่พบ Launcher ที่ติดตั้งไว้ กรุณาติดตั้งรุ่นใหม่ด้วยตนเอง'
    }
    $arguments = @('/VERYSILENT', '/SUPPRESSMSGBOXES', '/NORESTART', "/DIR=`"$($job.InstallDirectory)`"")
    $setup = Start-Process -FilePath $job.Installer -ArgumentList $arguments -Wait -PassThru
    if ($setup.ExitCode -ne 0) { throw "ตัวติดตั้งจบด้วยรหัส $($setup.ExitCode)" }
    Write-Result $true 'พร้อมใช้งาน'
}
catch {
    Write-Result $false $_.Exception.Message
}

# The launcher starts again either way: on the new version, or on the old one with the failure.
$program = Join-Path $job.InstallDirectory 'DravoTor.exe'
if (Test-Path -LiteralPath $program) {
    Start-Process -FilePath $program -WorkingDirectory $job.InstallDirectory
}
