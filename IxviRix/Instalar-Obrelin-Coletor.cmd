@echo off
rem Installs the Obrelin printer collector from this folder (the unpacked payload): copies it to
rem %ProgramFiles%\Obrelin\PrinterCollector, creates or updates the ObrelinPrinterCollector service
rem (the collector started with --service) and starts it. Each step is written to the installation
rem log, the outcome to printer-collector-install-validation.json; the first failing step ends the
rem script with a non-zero code. Runs elevated (the bootstrapper starts it with runas).
setlocal EnableExtensions
set "SOURCE=%~dp0"
set "TARGET=%ProgramFiles%\Obrelin\PrinterCollector"
set "DATA=%ProgramData%\Obrelin\PrinterCollector"
set "LOG=%DATA%\printer-collector-installation.log"
set "VALIDATION=%DATA%\printer-collector-install-validation.json"
set "SERVICE=ObrelinPrinterCollector"
set "BINARY=%TARGET%\ObrelinPrinterCollector.exe"

if not exist "%DATA%" mkdir "%DATA%" || exit /b 2
call :log "Instalacao iniciada a partir de %SOURCE%."

sc.exe query %SERVICE% >nul 2>&1
if not errorlevel 1 (
    call :log "Parando o servico %SERVICE% existente."
    sc.exe stop %SERVICE% >>"%LOG%" 2>&1
    call :wait_for STOPPED || (set "STEP=parar o servico" & set "CODE=3" & goto :fail)
    set "SERVICE_EXISTS=1"
)
rem Residents of the previous version keep the executable open.
taskkill /IM ObrelinPrinterCollector.exe /F >>"%LOG%" 2>&1

call :log "Copiando os arquivos para %TARGET%."
if not exist "%TARGET%" mkdir "%TARGET%" || (set "STEP=criar a pasta de instalacao" & set "CODE=4" & goto :fail)
for %%F in ("%SOURCE%*.exe" "%SOURCE%*.dll" "%SOURCE%*.config") do (
    copy /Y "%%~F" "%TARGET%\" >>"%LOG%" 2>&1 || (set "STEP=copiar %%~nxF" & set "CODE=5" & goto :fail)
)
if not exist "%BINARY%" (set "STEP=copiar o coletor" & set "CODE=5" & goto :fail)

if defined SERVICE_EXISTS (
    call :log "Atualizando o servico %SERVICE%."
    sc.exe config %SERVICE% binPath= "\"%BINARY%\" --service" start= auto >>"%LOG%" 2>&1 || (set "STEP=atualizar o servico" & set "CODE=6" & goto :fail)
) else (
    call :log "Criando o servico %SERVICE%."
    sc.exe create %SERVICE% binPath= "\"%BINARY%\" --service" start= auto DisplayName= "Obrelin Printer Collector" >>"%LOG%" 2>&1 || (set "STEP=criar o servico" & set "CODE=6" & goto :fail)
)

call :log "Iniciando o servico %SERVICE%."
sc.exe start %SERVICE% >>"%LOG%" 2>&1 || (set "STEP=iniciar o servico" & set "CODE=7" & goto :fail)
call :wait_for RUNNING || (set "STEP=confirmar o servico em execucao" & set "CODE=8" & goto :fail)

call :validation installed "concluida" 0
call :log "Instalacao concluida; servico %SERVICE% em execucao."
exit /b 0

:fail
call :log "Falha ao %STEP% (codigo %CODE%)."
call :validation failed "%STEP%" %CODE%
exit /b %CODE%

rem Waits up to 30 seconds for the service to reach the state in %1.
:wait_for
for /L %%N in (1,1,30) do (
    sc.exe query %SERVICE% | find "%~1" >nul && exit /b 0
    timeout /t 1 /nobreak >nul
)
exit /b 1

:log
>>"%LOG%" echo %DATE% %TIME% %~1
exit /b 0

:validation
set "TARGET_JSON=%TARGET:\=\\%"
>"%VALIDATION%" echo {
>>"%VALIDATION%" echo   "status": "%~1",
>>"%VALIDATION%" echo   "step": "%~2",
>>"%VALIDATION%" echo   "exitCode": %~3,
>>"%VALIDATION%" echo   "installDirectory": "%TARGET_JSON%",
>>"%VALIDATION%" echo   "serviceName": "%SERVICE%",
>>"%VALIDATION%" echo   "finishedAt": "%DATE% %TIME%"
>>"%VALIDATION%" echo }
exit /b 0
