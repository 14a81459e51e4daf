#!/usr/bin/env bash
# Starts, on 127.0.0.1, the stand-ins for Rocks's outside services and waits until they answer:
# - Azure Table Storage (ISTAT/SIN tables): Azurite's table service (npm azurite), https://127.0.0.1:10002/devstoreaccount1,
#   OAuth (bearer token) accepted;
# - the cloud functions and the Entra ID token endpoint: stubs/CloudServer, http://127.0.0.1:7071/api (functions)
#   and https://127.0.0.1:7443 (authority host).
# Both use a local certificate (made here once, trusted in the system store). Runtime files in $ROCKS_STANDINS_DIR.
set -euo pipefail
cd "$(dirname "$0")"
STUBS="$(pwd)"
RUN="${ROCKS_STANDINS_DIR:-/tmp/rocks-standins}"
mkdir -p "$RUN/azurite"

answers() { curl -s -o /dev/null --max-time 2 --cacert "$RUN/cert.pem" "$1"; }

# Local certificate for 127.0.0.1, trusted by .NET through the system store
if [ ! -f "$RUN/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$RUN/key.pem" -out "$RUN/cert.pem" 2>/dev/null
fi
if ! cmp -s "$RUN/cert.pem" /usr/local/share/ca-certificates/rocks-standins.crt; then
    cp "$RUN/cert.pem" /usr/local/share/ca-certificates/rocks-standins.crt
    update-ca-certificates >/dev/null 2>&1
fi

# Azurite (table service)
if ! answers https://127.0.0.1:10002/devstoreaccount1/Tables; then
    [ -x Azurite/node_modules/.bin/azurite-table ] || npm install --prefix Azurite --no-package-lock --no-audit --no-fund >/dev/null 2>&1
    nohup Azurite/node_modules/.bin/azurite-table --tableHost 127.0.0.1 --tablePort 10002 --location "$RUN/azurite" \
        --oauth basic --cert "$RUN/cert.pem" --key "$RUN/key.pem" --skipApiVersionCheck --disableProductStyleUrl \
        --disableTelemetry --silent > "$RUN/azurite.log" 2>&1 &
    echo $! > "$RUN/azurite.pid"
fi

# Cloud functions + token endpoint
if ! answers http://127.0.0.1:7071/api/Ping; then
    dotnet build CloudServer/CloudServer.csproj -c Release -nologo -v q > "$RUN/cloudserver-build.log" 2>&1
    nohup dotnet CloudServer/bin/Release/net10.0/CloudServer.dll --contentRoot "$STUBS/CloudServer" \
        --urls "http://127.0.0.1:7071;https://127.0.0.1:7443" \
        --Kestrel:Certificates:Default:Path="$RUN/cert.pem" --Kestrel:Certificates:Default:KeyPath="$RUN/key.pem" \
        --RegistrationsFile="$RUN/registrations.json" > "$RUN/cloudserver.log" 2>&1 &
    echo $! > "$RUN/cloudserver.pid"
fi

for i in $(seq 1 60); do
    if answers https://127.0.0.1:10002/devstoreaccount1/Tables && answers http://127.0.0.1:7071/api/Ping \
        && answers https://127.0.0.1:7443/; then
        echo "stand-ins ready (Azurite tables https://127.0.0.1:10002/devstoreaccount1, functions http://127.0.0.1:7071/api, sign-in https://127.0.0.1:7443)"
        exit 0
    fi
    sleep 1
done
echo "stand-ins did not answer; logs in $RUN" >&2
exit 1
