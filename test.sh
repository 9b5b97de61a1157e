#!/usr/bin/env bash
# Builds and runs the tests against Azurite, the Azure Blob Storage emulator, started here and stopped after.
set -u
cd "$(dirname "$0")"
npm ci --no-audit --no-fund || exit 1
node_modules/.bin/azurite-blob --inMemoryPersistence --skipApiVersionCheck --disableTelemetry --blobHost 127.0.0.1 --blobPort 10000 &
azurite=$!
dotnet test tests
status=$?
kill "$azurite"
exit $status
