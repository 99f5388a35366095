#!/usr/bin/env bash
# Runs a command with VelmeTix's stand-ins for Windows and the vendor's servers (see stubs/*: each file says what it
# stands in for): installs PowerShell 7 when missing, starts the HTTPS proxy on 127.0.0.1, puts MpCmdRun.exe where
# Defender.FindMpCmdRun looks, sets PATH, PSModulePath, HTTPS_PROXY, SSL_CERT_FILE and a fresh VELMETIX_STUB_STATE,
# runs "$@" and exits with its code.   Usage: stubs/run.sh dotnet test VelmeTix.sln --no-build
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
tools=$HOME/.velmetix-tools
# Before the proxy is set: only the stand-in hosts answer through it.
[ -x "$tools/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$tools" >&2 || exit 1

export VELMETIX_STUB_STATE=$(mktemp -d /tmp/velmetix-state.XXXXXX)
mkdir -p "$VELMETIX_STUB_STATE/disk"
certs=$(mktemp -d /tmp/velmetix-certs.XXXXXX)
python3 "$stubs/proxy.py" "$certs" & proxy=$!
trap 'kill $proxy 2>/dev/null; wait $proxy 2>/dev/null; rm -rf "$certs" "$VELMETIX_STUB_STATE"' EXIT
until [ -s "$certs/port" ]; do
    kill -0 $proxy 2>/dev/null || { echo "run.sh: the proxy didn't start." >&2; exit 1; }
    sleep 0.1
done

# CommonApplicationData is /usr/share here; the backslashes are part of one directory's name.
mp='/usr/share/Microsoft\Windows Defender\Platform/4.18.24090.11-0'
mkdir -p "$mp" && cp "$stubs/bin/MpCmdRun.exe" "$mp/MpCmdRun.exe" || exit 1

export PATH="$stubs/bin:$tools:$PATH" PSModulePath="$stubs/powershell/Modules"
export HTTPS_PROXY="http://127.0.0.1:$(cat "$certs/port")" SSL_CERT_FILE="$certs/ca.pem"
"$@"
code=$?
exit $code
