#!/bin/bash
# Builds the library and the tests, starts Azurite and the web service stand-in when they are not
# running, runs the xunit console runner under mono and Xvfb, and stops what it started.
set -e
cd "$(dirname "$0")/.."
started=()
trap 'for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done' EXIT

listening()
{
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

if ! listening 10000; then
    node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --silent &
    started+=($!)
fi
if ! listening "${WEBSERVICE_PORT:-8081}"; then
    node stubs/webservice.js &
    started+=($!)
fi
for port in 10000 "${WEBSERVICE_PORT:-8081}"; do
    for i in $(seq 50); do listening "$port" && break; sleep 0.2; done
done

dotnet build tests -v q -nologo
export BLOB_SAS="$(node stubs/sas.js)"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Debug/net48/ManagedAPI.Tests.dll
