# 탐색기 메뉴가 부르는 실행기: bin\TransFile.exe 를 받은 인수 그대로 띄운다.
& (Join-Path $PSScriptRoot 'bin\TransFile.exe') @args
