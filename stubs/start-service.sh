#!/bin/bash
# Starts the service as a user would, with the stand-ins from stubs/: Dovecot with its sample mail, the stand-in
# server with the sample data of stubs/data, the local config file with the stand-in's token, and then the
# service under mono-service in the foreground, its addresses pointing at the stand-ins and its password key set
# to the one that the stand-in's data is encrypted with (Ctrl+C stops it).
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/StandInServer -c Release -v q -nologo
dotnet build 005_PelrarelProfiler -c Release -v q -nologo
bash stubs/dovecot/start.sh
mono stubs/StandInServer/bin/Release/net48/StandInServer.exe http://127.0.0.1:18080/ stubs/data &
trap "kill $!" EXIT
export PELRAREL_API_URL=http://127.0.0.1:18080/api/ PELRAREL_OAUTH_URL=http://127.0.0.1:18080/oauth/ PELRAREL_GRAPH_URL=http://127.0.0.1:18080/graph/ \
  PELRAREL_PASSWORD_KEY='Pelrarel Link2 Mail Sync'
config='/usr/share\Kontora\PelraRel'
mkdir -p "$config"
echo '{"Token": "sample-token", "LastSyncTicks": 0}' > "$config/pelrarel.default.config"
rm -f /tmp/pelrarel-service.lock
mono-service --debug -l:/tmp/pelrarel-service.lock 005_PelrarelProfiler/bin/Release/net48/Pelrarel.Profiler.exe
