#!/usr/bin/env bash
# Starts a program here as its users run it on Windows, with the stand-ins it needs, in the folder
# run/ laid out like the Windows install: the programs' build output in one folder, the settings
# file under the literal Windows path name that ConfigManager reads, and the "services" folder of
# the service-manager stand-in.
#   stubs/run.sh monitor | tunneling | downloader
# NEWEST_VERSION sets the newest client version the gateway stand-in knows (default 1.0.1.0);
# UPDATE_FILE the file it hands out as the update (a missing one: its download link answers 404).
set -e
program=$1
case "$program" in monitor|tunneling|downloader) ;; *) echo "usage: $0 monitor|tunneling|downloader" >&2; exit 2;; esac
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/run
gateway_port=5080
datevconnect_port=58452
consultant_number=12345
api_key=Test-API-Key-1

dotnet build "$root/CloudGateway.slnx" -nologo -v q "-clp:ErrorsOnly;NoSummary"
rm -rf "$run"
mkdir -p "$run/services/pids"
cp -r "$root/CloudGatewayMonitorService/bin/Debug/net8.0/." "$root/CloudGatewayTunnelingService/bin/Debug/net8.0/." "$run/"
cp "$root/stubs/Updater.exe" "$run/"
cd "$run"

# The API key is stored AES-encrypted, as ConfigManager.SetValue writes it: Base64(IV + ciphertext).
aes_key=$(printf %s ENCRYPTION_KEY_PLACEHOLDER | sha256sum | cut -d' ' -f1)
iv=$(openssl rand -hex 16)
encrypted_key=$({ printf %s "$iv" | xxd -r -p; printf %s "$api_key" | openssl enc -aes-256-cbc -K "$aes_key" -iv "$iv"; } | base64 -w0)
cat > 'C:\Program Files\PELVELIO\Cloud Gateway Client\Cloud Gateway Assistent.dll.config' <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="apiBaseUrl" value="http://127.0.0.1:$gateway_port" />
    <add key="consultantNumber" value="$consultant_number" />
    <add key="apiKey" value="$encrypted_key" />
    <add key="localForwardAddress" value="127.0.0.1" />
    <add key="localForwardPort" value="$datevconnect_port" />
  </appSettings>
</configuration>
CONFIG

# The update the gateway stand-in hands out.
mkdir -p update-content && echo "${NEWEST_VERSION:-1.0.1.0}" > update-content/VERSION
(cd update-content && zip -q ../gateway-update.zip VERSION)

printf '%s\n' "exec dotnet \"$root/stubs/DatevConnectStandIn/bin/Debug/net8.0/DatevConnectStandIn.dll\" --urls https://127.0.0.1:$datevconnect_port --currentUserIsAdmin true >> Datev.Connect.Server.out 2>&1" > services/Datev.Connect.Server
printf '%s\n' "exec dotnet \"Cloud Gateway Tunneling Service.dll\" >> CloudGatewayTunnelingService.out 2>&1" > services/CloudGatewayTunnelingService

pids=()
stop_all() {
    for pid in "${pids[@]}" $(awk 1 services/pids/* 2>/dev/null); do
        pkill -P "$pid" 2>/dev/null || true
        kill "$pid" 2>/dev/null || true
    done
}
trap stop_all EXIT

[ "$program" = downloader ] || "$root/stubs/start-sshd.sh"
"$root/stubs/trust-datevconnect.sh"
dotnet "$root/stubs/GatewayStandIn/bin/Debug/net8.0/GatewayStandIn.dll" --urls "http://127.0.0.1:$gateway_port" \
    --consultantNumber "$consultant_number" --apiKey "$api_key" --customerName "Muster Steuerberatung GmbH" \
    --softwarePartners "Partner A,Partner B" --tunnelHost 127.0.0.1 --tunnelSshPort 2222 --tunnelUser cgtunnel \
    --tunnelPassword Tunnel-Passwort-1 --tunnelRemotePort 58500 --newestVersion "${NEWEST_VERSION:-1.0.1.0}" \
    --updateFile "${UPDATE_FILE:-$run/gateway-update.zip}" --logsFolder "$run/received-logs" &
pids+=($!)
# DATEVconnect runs as a Windows service already; started here as the service-manager stand-in does.
sh -c "$(cat services/Datev.Connect.Server)" &
echo $! > services/pids/Datev.Connect.Server
sleep 3

case "$program" in
    monitor)
        # A DATEVconnect restart asked for at the gateway; the tunneling service exists but is stopped.
        curl -s -X POST "http://127.0.0.1:$gateway_port/standin/requestDATEVconnectRestart" >/dev/null
        dotnet "Cloud Gateway Monitor Service.dll"
        ;;
    tunneling)
        dotnet "Cloud Gateway Tunneling Service.dll"
        ;;
    downloader)
        ./"Cloud Gateway Update Downloader.exe"
        cat 'C:\Program Files\PELVELIO\Cloud Gateway Client\Logs'/UpdaterLog_*.txt
        ls -l update.zip 2>/dev/null || echo "Kein update.zip geschrieben."
        ;;
esac
