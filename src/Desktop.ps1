# The CSLens window. CSLens.exe runs it hidden from its app folder and waits for it: closing the
# form ends the script and so the launcher's session.
Add-Type -AssemblyName System.Windows.Forms, System.Drawing
$codeFile = "$PSScriptRoot\pairing-code.txt"
if (!(Test-Path $codeFile)) { Set-Content $codeFile ('{0:D6}' -f (Get-Random -Maximum 1000000)) }
Set-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' CSLens ('"' + $env:CSLENS_DESKTOP_EXE + '" --autostart')

$form = New-Object Windows.Forms.Form
$form.Text = 'CSLens'
$form.Icon = New-Object Drawing.Icon "$PSScriptRoot\CSLens.ico"
$logo = New-Object Windows.Forms.PictureBox
$logo.Image = [Drawing.Image]::FromFile("$PSScriptRoot\CSLens.png")
$logo.SizeMode = 'CenterImage'
$logo.Dock = 'Fill'
$code = New-Object Windows.Forms.Label
$code.Text = (Get-Content $codeFile -Raw).Trim()
$code.Font = New-Object Drawing.Font('Segoe UI', 24)
$code.TextAlign = 'MiddleCenter'
$code.Dock = 'Bottom'
$code.Height = 60
$form.Controls.AddRange(@($logo, $code))
$form.add_FormClosed({ [Windows.Forms.Application]::Exit() })

# A later start of CSLens.exe sets this event to bring the window back.
$showSignal = [Threading.EventWaitHandle]::OpenExisting('Local\CSLens.ShowWindow')
$timer = New-Object Windows.Forms.Timer
$timer.Interval = 250
$timer.add_Tick({
  if ($showSignal.WaitOne(0)) { $form.Show(); $form.WindowState = 'Normal'; $form.Activate() }
})
$timer.Start()
if ($env:CSLENS_DESKTOP_AUTOSTART -ne '1') { $form.Show() }
[Windows.Forms.Application]::Run()
