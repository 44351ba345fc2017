#!/bin/sh
# Stand-in for the target Windows machine: runs a command (AgentSetup, or the tests that start
# it) on this machine as that target, in namespaces of its own, as root:
# - its own network, loopback up, with Windows' default TTL 128 (STANDIN_TTL sets another), and a
#   listener on 127.0.0.1:135 for the RPC port probe;
# - its own /etc/hosts: localhost, and this machine's name with the dotted name
#   <name>.standin.local, so that a target named by it counts as this machine;
# - MONO_IOMAP=all, so that \\H\Admin$ is the folder /H/Admin$, and HKLM in a copy of
#   stubs/registry unless MONO_REGISTRY_PATH is set.
# The machine's services are the files /H/Services/<name> (see System.Management/).
# Usage: stubs/windows-target.sh COMMAND [ARGUMENT...]
stubs=$(cd "$(dirname "$0")" && pwd)
exec unshare --net --mount sh -c '
stubs=$1
shift
ip link set lo up
echo "${STANDIN_TTL:-128}" > /proc/sys/net/ipv4/ip_default_ttl
hosts=$(mktemp)
printf "127.0.0.1 localhost\n127.0.0.1 %s.standin.local %s\n" "$(uname -n)" "$(uname -n)" > "$hosts"
mount --bind "$hosts" /etc/hosts
nc -lk 127.0.0.1 135 > /dev/null 2>&1 < /dev/null &
listener=$!
registry=
if [ -z "$MONO_REGISTRY_PATH" ]; then
    registry=$(mktemp -d)
    cp -r "$stubs/registry/." "$registry"
    export MONO_REGISTRY_PATH="$registry"
fi
export MONO_IOMAP=all
until nc -z 127.0.0.1 135; do sleep 0.1; done
"$@"
status=$?
kill "$listener"
rm -rf "$hosts" $registry
exit $status
' windows-target "$stubs" "$@"
