# 동영상·음성 변환 — MainForm.Media 가 부른다. ffmpeg(lib 폴더의 것, 없으면 PATH 의 것)로 바꾸며
# "PROG n" 을 찍고, 끝에 "DONE" 또는 "FAIL 까닭" 한 줄을 찍는다. -Probe 는 길이·크기·영상/소리 여부만 알린다.
param([string]$In, [string]$Out, [string]$Kind = 'mp4', [double]$Width = 0, [double]$Height = 0, [double]$VideoKbps = 0,
      [double]$AudioKbps = 0, [double]$Start = 0, [double]$Stop = 0, [double]$Fps = 0, [switch]$Probe)
$ErrorActionPreference = 'Stop'
function Tool($n) { foreach ($p in "$n.exe", $n) { $f = Join-Path (Join-Path $PSScriptRoot 'lib') $p; if (Test-Path $f) { return $f } }; $n }
try {
    $ff = Tool 'ffmpeg'
    $info = (& $ff -hide_banner -nostdin -i $In 2>&1) -join "`n"
    $dur = 0
    if ($info -match 'Duration: (\d+):(\d+):([\d.]+)') { $dur = [int]$Matches[1] * 3600 + [int]$Matches[2] * 60 + [double]$Matches[3] }
    if ($Probe) {
        $size = if ($info -match 'Video: .*?(\d{2,5})x(\d{2,5})') { "$($Matches[1])x$($Matches[2])" } else { '' }
        "INFO duration=$dur size=$size video=$($info -match 'Stream .*Video:') audio=$($info -match 'Stream .*Audio:')"
        'DONE'; exit 0
    }
    $codec = @{ mp4 = '-c:v libx264 -pix_fmt yuv420p -c:a aac -f mp4'; webm = '-c:v libvpx-vp9 -c:a libopus -f webm'; gif = '-an -f gif'
                mp3 = '-vn -c:a libmp3lame -f mp3'; m4a = '-vn -c:a aac -f ipod'; wav = '-vn -c:a pcm_s16le -f wav'; ogg = '-vn -c:a libvorbis -f ogg' }[$Kind]
    if (-not $codec) { throw "모르는 형식: $Kind" }
    $a = @('-hide_banner', '-nostdin', '-y')
    if ($Start -gt 0) { $a += '-ss', "$Start" }
    $a += '-i', $In
    if ($Stop -gt $Start) { $a += '-t', "$($Stop - $Start)" }
    $vf = @()
    if ($Width -gt 0 -or $Height -gt 0) { $vf += "scale=$(if ($Width -gt 0) { [int]$Width } else { -2 }):$(if ($Height -gt 0) { [int]$Height } else { -2 })" }
    if ($Fps -gt 0) { $vf += "fps=$Fps" }
    if ($vf -and $codec -notmatch '-vn') { $a += '-vf', ($vf -join ',') }
    if ($VideoKbps -gt 0 -and $codec -notmatch '-vn') { $a += '-b:v', "$([int]$VideoKbps)k" }
    if ($AudioKbps -gt 0) { $a += '-b:a', "$([int]$AudioKbps)k" }
    $a += ($codec -split ' ') + @('-progress', 'pipe:1', '-nostats', $Out)
    $total = $(if ($Stop -gt $Start) { $Stop - $Start } else { $dur - $Start })
    $err = [IO.Path]::GetTempFileName()
    & $ff @a 2>$err | ForEach-Object {
        if ($_ -match '^out_time_us=(\d+)' -and $total -gt 0) { "PROG $([math]::Min(99, [int]([double]$Matches[1] / 1e4 / $total)))" }
    }
    $why = Get-Content -LiteralPath $err -Tail 1; Remove-Item -LiteralPath $err
    if ($LASTEXITCODE -ne 0) { throw "ffmpeg: $why" }
    'PROG 100'
    'DONE'
} catch { "FAIL $($_.Exception.Message)" }
