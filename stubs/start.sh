#!/usr/bin/env bash
# Starts the stand-ins for a local trial of the tool: a self-signed HTTPS certificate for
# localhost (trusted through the system CA store), the stand-in apps copied to the paths the tool
# detects, and the stand-in gateway in the background.
# Settings: PORT (8443), KEY (sk-local-test), MODELS (claude-sonnet-4-5,gpt-5-mini),
# MISATRA_STUBS (~/.misatra-stubs: certificate, logs, the gateway's pid, Codex's copy).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${MISATRA_STUBS:-$HOME/.misatra-stubs}
port=${PORT:-8443}
key=${KEY:-sk-local-test}
models=${MODELS:-claude-sonnet-4-5,gpt-5-mini}
mkdir -p "$state"

if [ ! -f "$state/localhost.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
    -keyout "$state/localhost.key" -out "$state/localhost.crt" 2>/dev/null
  cp "$state/localhost.crt" /usr/local/share/ca-certificates/misatra-localhost.crt
  update-ca-certificates >/dev/null 2>&1
fi

dotnet publish "$here/ClientApp" -c Release --use-current-runtime --self-contained false \
  -p:PublishSingleFile=true -o "$state/clientapp" >/dev/null
# Where the tool looks for each app, as Mono resolves the Windows folders here.
data=${XDG_DATA_HOME:-$HOME/.local/share}
for app in AnthropicClaude/claude.exe Programs/OpenCode/OpenCode.exe Programs/OpenClaw/OpenClaw.exe \
  Programs/WorkBuddy/WorkBuddy.exe Programs/Hermes/Hermes.exe Programs/cursor/Cursor.exe; do
  install -D "$state/clientapp/ClientApp" "$data/$app"
done
# Codex is only detected as a package, so its copy is picked with "选择程序".
install -D "$state/clientapp/ClientApp" "$state/apps/Codex/Codex.exe"

dotnet build "$here/Gateway" -c Release >/dev/null
if [ -f "$state/gateway.pid" ]; then kill "$(cat "$state/gateway.pid")" 2>/dev/null || true; fi
nohup dotnet "$here/Gateway/bin/Release/net10.0/Gateway.dll" --port "$port" --key "$key" --models "$models" \
  --cert "$state/localhost.crt" --certkey "$state/localhost.key" > "$state/gateway.log" 2>&1 &
echo $! > "$state/gateway.pid"
for _ in $(seq 50); do
  grep -q "Now listening" "$state/gateway.log" && break
  sleep 0.2
done

echo "Gateway:  https://localhost:$port"
echo "API Key:  $key"
echo "Models:   ${models//,/ }"
echo "Codex:    choose $state/apps/Codex/Codex.exe with 选择程序"
echo "Stop:     kill \$(cat $state/gateway.pid); pkill -f '$data/.*\\.exe' ; pkill -f '$state/apps/'"
