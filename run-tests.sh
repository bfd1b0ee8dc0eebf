#!/usr/bin/env bash
# Builds the library, the replacements in stubs/, the example and the tests, starts the stand-ins
# (snmpd printers, device and backend stand-ins on loopback), runs all tests, and stops the stand-ins.
# The subnet scan test runs inside a network namespace this script makes (10.77.0.0/24), never on the real network.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v snmpd >/dev/null || missing+=(snmpd)
command -v snmpget >/dev/null || missing+=(snmp)
command -v ip >/dev/null || missing+=(iproute2)
command -v gcc >/dev/null || missing+=(gcc)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update && apt-get install -y --no-install-recommends "${missing[@]}"
fi

dotnet build AlroDor.slnx

logs=$(mktemp -d)
netns=alrodor-scan
pids=()
cleanup() {
    kill "${pids[@]}" 2>/dev/null || true
    ip netns pids "$netns" 2>/dev/null | xargs -r kill 2>/dev/null || true
    ip netns del "$netns" 2>/dev/null || true
    rm -rf "$logs"
}
trap cleanup EXIT

# start NAME COMMAND...: runs a stand-in in the background and waits until it says "ready"
start() {
    local name=$1
    shift
    "$@" >"$logs/$name.log" 2>&1 &
    pids+=($!)
    for _ in $(seq 100); do
        grep -q ready "$logs/$name.log" && return 0
        sleep 0.1
    done
    echo "$name did not start:" >&2
    cat "$logs/$name.log" >&2
    return 1
}

# snmpd says nothing when ready: wait until it answers
start_snmpd() {
    local conf=$1
    snmpd -f -C -c "$conf" -M /dev/null -Lf "$logs/$(basename "$conf").log" &
    pids+=($!)
    wait_for_agent "$(sed -n 's/^agentAddress udp:\(.*\):161$/\1/p' "$conf")"
}

wait_for_agent() {
    for _ in $(seq 50); do
        snmpget -v1 -c public -t 0.2 -r 0 "$1" 1.3.6.1.2.1.1.1.0 >/dev/null 2>&1 && return 0
        sleep 0.1
    done
    echo "no SNMP agent on $1" >&2
    return 1
}

for conf in stubs/snmpd/hp-m428.conf stubs/snmpd/samsung-c3060.conf stubs/snmpd/canon-c3525.conf stubs/snmpd/hp-m507.conf; do
    start_snmpd "$conf"
done
bin=bin/Debug/net10.0
start device-samsung dotnet "stubs/DeviceStandIn/$bin/DeviceStandIn.dll" 127.0.0.22 stubs/DeviceStandIn/data/samsung-c3060
start device-hp dotnet "stubs/DeviceStandIn/$bin/DeviceStandIn.dll" 127.0.0.21 stubs/DeviceStandIn/data/hp-m428
start backend dotnet "stubs/BackendStandIn/$bin/BackendStandIn.dll" http://127.0.0.1:5080/ stubs/BackendStandIn/drivers.json

dotnet test tests/AlroDor.Core.Tests --no-build --filter "Category!=Netns"

# the subnet scan: a namespace with its own /24 on a veth pair, every address of it local so that
# absent hosts refuse at once, and one printer agent on 10.77.0.20
ip netns add "$netns"
ip -n "$netns" link add scan0 type veth peer name scan1
ip -n "$netns" addr add 10.77.0.1/24 dev scan0
ip -n "$netns" link set lo up
ip -n "$netns" link set scan1 up
ip -n "$netns" link set scan0 up
ip -n "$netns" route add local 10.77.0.0/24 dev lo table local
ip netns exec "$netns" snmpd -f -C -c stubs/snmpd/netns-printer.conf -M /dev/null -Lf "$logs/netns-snmpd.log" &
pids+=($!)
ip netns exec "$netns" bash -c "$(declare -f wait_for_agent); wait_for_agent 10.77.0.20"
ip netns exec "$netns" dotnet test tests/AlroDor.Core.Tests --no-build --filter "Category=Netns"
