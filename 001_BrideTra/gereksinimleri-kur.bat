@echo off
rem BrideTra: Microsoft Visual C++ 2010 x86 ve 2013 x86 calisma zamanlarini kurar (inPOS kitapligi icin).
setlocal
set D=%TEMP%\BrideTra-vc
mkdir "%D%" 2>nul
echo Visual C++ 2010 x86 indiriliyor...
powershell -NoProfile -Command "Invoke-WebRequest -UseBasicParsing https://download.microsoft.com/download/1/6/5/165255E7-1014-4D0A-B094-B6A430A6BFFC/vcredist_x86.exe -OutFile '%D%\vc2010_x86.exe'" || goto hata
"%D%\vc2010_x86.exe" /q /norestart
echo Visual C++ 2013 x86 indiriliyor...
powershell -NoProfile -Command "Invoke-WebRequest -UseBasicParsing https://aka.ms/highdpimfc2013x86enu -OutFile '%D%\vc2013_x86.exe'" || goto hata
"%D%\vc2013_x86.exe" /install /quiet /norestart
echo Kurulum bitti.
exit /b 0
:hata
echo Indirme basarisiz; internet baglantisini kontrol edin.
exit /b 1
