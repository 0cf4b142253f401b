#!/bin/bash
# Runs the built program as a user does, once a case, and checks the firewall rules it added.
cd "$(dirname "$0")/.."
export DISPLAY=:97 PATH=$PWD/stubs:$PATH
Xvfb $DISPLAY >/dev/null 2>&1 & xvfb=$!
trap 'kill $xvfb' EXIT
sleep 1
passed=0 failed=0
rules() { for p in UDP TCP; do echo "name=$1 dir=in program=$2 action=allow protocol=$p profile=private,public localip=any remoteip=any"; done; }
server=$(rules 'SQL Server' 'C:\Program Files\Microsoft SQL Server\MSSQL15.DBSAPP\MSSQL\Binn\sqlservr.exe')
browser=$(rules 'SQL Server Browser' 'C:\Program Files (x86)\Microsoft SQL Server\90\Shared\sqlbrowser.exe')

# check NAME MISSING_KEY EXPECTED_RULES [refuse: netsh records each rule, then fails]
check() {
    tmp=$(mktemp -d)
    mkdir "$tmp/bin"
    [ -z "$4" ] || { printf '#!/bin/sh\n"%s/stubs/netsh" "$@"\nexit 1\n' "$PWD" > "$tmp/bin/netsh"; chmod +x "$tmp/bin/netsh"; }
    cp -r stubs/registry "$tmp/"
    [ -z "$2" ] || rm -r "$tmp/registry/LocalMachine/system/currentcontrolset/services/$2"
    MONO_REGISTRY_PATH=$tmp/registry NETSH_RULES=$tmp/rules PATH=$tmp/bin:$PATH mono bin/Debug/net48/RegFirewallForSQL.exe & pid=$!
    for i in $(seq 30); do kill -0 $pid 2>/dev/null || break; sleep 1; xdotool key Return; done
    kill $pid 2>/dev/null
    if [ "$(sort "$tmp/rules" 2>/dev/null)" == "$(sort <<< "$3")" ]; then
        passed=$((passed + 1)); echo "ok: $1"
    else
        failed=$((failed + 1)); echo "FAILED: $1"; cat "$tmp/rules" 2>/dev/null
    fi
    rm -r "$tmp"
}

check "both services installed" "" "$server
$browser"
check "no SQL Server: no rule" 'mssql$dbsapp' ""
check "no SQL Server Browser: the server's rules only" sqlbrowser "$server"
check "netsh refuses: stops at the first rule" "" "$(head -1 <<< "$server")" refuse

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
