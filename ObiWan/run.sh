#!/usr/bin/env bash
# Starts BaseRefDI against the board stand-in, as root: the program on obw0, the board on obw1 of a
# veth pair. Type 1 to 4 and Enter here to push that board button.
set -euo pipefail
cd "$(dirname "$0")/.."
out=ObiWan/bin/Debug/net48
board=stubs/BoardStandIn/bin/Debug/net48/BoardStandIn.exe
dotnet build -nologo -v q ObiWan/ObiWan.csproj
dotnet build -nologo -v q stubs/BoardStandIn/BoardStandIn.csproj
ip link show obw0 >/dev/null 2>&1 || ip link add obw0 type veth peer name obw1
ip link set obw0 up
ip link set obw1 up
# XilinxDevice finds its adapter through the adapter's first IP address.
ip -4 addr show dev obw0 | grep -q inet || ip addr add 169.254.2.1/32 dev obw0
sed -i "s/key=\"AdapterMac\" value=\"[^\"]*\"/key=\"AdapterMac\" value=\"$(cat /sys/class/net/obw0/address)\"/" $out/BaseRefDI.exe.config
mono $board obw1 <&0 &
trap "kill $!" EXIT
mono $out/BaseRefDI.exe
