#!/usr/bin/env bash
# 대역(stand-in) 컨트롤러 호스트: 네트워크 네임스페이스 yeplc를 만들고(이미 있으면 그대로 쓴다)
# veth로 이 PC와 잇고, 그 안에서 MemobusPlc를 실행한다. root 권한이 필요하다.
# 사용법: stubs/plc-host.sh <port> [IWnnnnn=v1,v2,...]...
set -e
NS=yeplc
HOST_IP=10.77.0.1
PLC_IP=10.77.0.2

if ! ip netns list | grep -qw "$NS"; then
  ip netns add "$NS"
  ip link add "${NS}0" type veth peer name "${NS}1"
  ip link set "${NS}1" netns "$NS"
  ip addr add "$HOST_IP/24" dev "${NS}0"
  ip link set "${NS}0" up
  ip netns exec "$NS" ip addr add "$PLC_IP/24" dev "${NS}1"
  ip netns exec "$NS" ip link set "${NS}1" up
  ip netns exec "$NS" ip link set lo up
fi

exe=$(ls -t "$(dirname "$0")"/MemobusPlc/bin/*/net48/MemobusPlc.exe | head -n 1)
exec ip netns exec "$NS" mono "$exe" "$@"
