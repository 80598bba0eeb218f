#!/bin/bash
# Builds the launcher into out/Launcher and the stand-ins beside it (the Windows API library in
# out/Launcher, the client in out/5.0), writes the install folder into the registry as the
# installer would, and with "test" builds and runs the tests.
set -e
cd "$(dirname "$0")"
export TEMP=${TEMP:-/tmp}
# The launcher turns localhost and 127.0.0.1 into the machine's name, which Mono resolves to the
# network address, where the stand-in server does not listen: 127.0.0.1 gets one more name.
grep -q ' viserver$' /etc/hosts || echo '127.0.0.1 viserver' >> /etc/hosts
dotnet build src/VpxClient.csproj -nologo -v q -clp:NoSummary
gcc -shared -fPIC -o out/Launcher/libwinapi.so stubs/winapi.c -lX11
dotnet build stubs/VIClient/VIClient.csproj -nologo -v q -clp:NoSummary -p:ClientVersion=5.0
# Version-2, 3 and 4.0 clients outside the deployment (out/clients is no client folder):
# the process tests (tests/VpxClient.Tests/Jobs) copy them into deployment trees of their own.
dotnet build stubs/VIClient/VIClient.csproj -nologo -v q -clp:NoSummary -p:ClientVersion=2 -p:OutputPath="$PWD/out/clients/2/"
dotnet build stubs/VIClient/VIClient.csproj -nologo -v q -clp:NoSummary -p:ClientVersion=3 -p:OutputPath="$PWD/out/clients/3/"
dotnet build stubs/VIClient/VIClient.csproj -nologo -v q -clp:NoSummary -p:ClientVersion=4.0 -p:OutputPath="$PWD/out/clients/4.0/"
# Installer stand-in: the value that Validator.UseTls12 reads.
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvteTo, Inc.\EvteTo Virtual Infrastructure Client").SetValue("VIClientRootPath", System.IO.Path.GetFullPath("out") + "/");'
if [ "$1" = test ]; then
   dotnet build tests/VpxClient.Tests/VpxClient.Tests.csproj -nologo -v q -clp:NoSummary
   # A fresh HOME keeps the tests' registry (Mono keeps HKCU under $HOME) apart from the user's.
   HOME=$(mktemp -d) xvfb-run -a mono out/Tests/xunit.console.exe out/Tests/VpxClient.Tests.dll
fi
