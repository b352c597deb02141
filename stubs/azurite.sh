#!/usr/bin/env bash
# Starts Azurite, the npm stand-in for Azure Blob Storage: blob service only, on 127.0.0.1:10000, in memory,
# with the project's own made-up account ofclouddev. Given a command, runs it against Azurite with
# OFCLOUD_BLOB_ENDPOINT set, stops Azurite and exits with the command's status; else runs Azurite in the foreground.
here=$(cd "$(dirname "$0")" && pwd)
export AZURITE_ACCOUNTS="ofclouddev:eqi4cufGdyD4mNh3C9n6QrsGLWQbw5o/zFFfq4h+6labMwLio4IVcITA8LwzlU/b"
[ -x "$here/node_modules/.bin/azurite-blob" ] || (cd "$here" && npm ci) || exit 1
azurite=("$here/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence
         --skipApiVersionCheck --loose --silent --disableTelemetry)
[ $# -gt 0 ] || exec "${azurite[@]}"

"${azurite[@]}" & pid=$!
until (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; do
    kill -0 $pid 2>/dev/null || exit 1
    sleep 0.2
done
OFCLOUD_BLOB_ENDPOINT=http://127.0.0.1:10000 "$@"
status=$?
kill $pid
sleep 1
kill -9 $pid 2>/dev/null
exit $status
