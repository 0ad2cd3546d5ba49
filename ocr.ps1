# OCR — MainForm.Ocr 가 부른다. -List 의 그림을 한 줄에 하나씩 차례로 tesseract(lib 폴더의 것, 없으면 PATH 의 것)로
# 읽어 -Out 에 UTF-8 로 적는다. 그림마다 "PROG n" 을 찍고, 끝에 "DONE" 또는 "FAIL 까닭" 을 찍는다.
param([string]$List, [string]$Out)
$ErrorActionPreference = 'Stop'
function Tool($n) { foreach ($p in "$n.exe", $n) { $f = Join-Path (Join-Path $PSScriptRoot 'lib') $p; if (Test-Path $f) { return $f } }; $n }
try {
    $ts = Tool 'tesseract'
    $pics = @(Get-Content -LiteralPath $List -Encoding UTF8 | Where-Object { $_.Trim() })
    $text = New-Object System.Text.StringBuilder
    for ($i = 0; $i -lt $pics.Count; $i++) {
        $t = (& $ts $pics[$i].Trim() stdout 2>$null) -join "`n"
        if ($LASTEXITCODE -ne 0) { throw "글자를 읽지 못했습니다: $($pics[$i])" }
        [void]$text.Append($t.Trim()).Append("`n`n")
        "PROG $([int](($i + 1) * 100 / $pics.Count))"
    }
    [IO.File]::WriteAllText($Out, $text.ToString(), (New-Object System.Text.UTF8Encoding $false))
    'DONE'
} catch { "FAIL $($_.Exception.Message)" }
