@echo off
rem Update batch: waits until TorroNix.exe has ended, runs the downloaded setup (%1) with the update parameters, then removes the setup and itself.
set "SETUP=%~1"
set "PARAMS="
:args
shift
if "%~1"=="" goto wait
set "PARAMS=%PARAMS% %1"
goto args
:wait
timeout /t 2 /nobreak >nul
tasklist /fi "imagename eq TorroNix.exe" | find /i "TorroNix.exe" >nul && goto wait
start "" /wait "%SETUP%"%PARAMS%
del "%SETUP%"
(goto) 2>nul & del "%~f0"
