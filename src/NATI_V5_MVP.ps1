# NATI_V5_MVP.ps1: janela principal da NATI. Com -UiTestMode deixa $form pronta, sem exibir, para quem a chamou.
param([switch]$UiTestMode)
Add-Type -AssemblyName System.Windows.Forms, System.Drawing

$form = New-Object Windows.Forms.Form
$form.Text = 'NATI'
$form.StartPosition = 'CenterScreen'
$form.Icon = New-Object Drawing.Icon((New-Object IO.MemoryStream(, [NatiRuntime]::Resource('NATI_LOGO.ico'))))
$logo = New-Object Windows.Forms.PictureBox
$logo.Dock = 'Fill'
$logo.SizeMode = 'CenterImage'
$logo.Image = [NatiRuntime]::Logo()
$form.Controls.Add($logo)

if (-not $UiTestMode) {
    [void]$form.ShowDialog()
    $form.Dispose()
}
