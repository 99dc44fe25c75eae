#!/usr/bin/env bash
# Builds the stub, the stand-ins of stubs/ and the packed installer build/LoginAutoPro_Setup.exe.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release -o build/bin -nologo -v q
rm -rf build/payload && mkdir -p build/payload/runtime/python
mcs -out:build/payload/LoginAutoPro.exe stubs/LoginAutoPro.cs
mcs -out:build/payload/runtime/python/python.exe stubs/python.cs
cp stubs/loginauto_pro_app.py stubs/loginauto.ico build/payload/
python3 stubs/pack.py build/bin/SetupStubLoginAuto.exe build/payload build/LoginAutoPro_Setup.exe
