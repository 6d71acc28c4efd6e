#!/bin/bash
# Lab stand-in for the customer's PC, router, operator and internet: network namespaces
# (ltpc, ltr1, ltr2, ltnet) joined by veth, with DNS (dnsmasq) and web servers (labserver.py).
# Usage: lab.sh deps | build | up | down | run [program args...] | test | cut [SECONDS]
#   cut: takes the internet's link (operator <-> internet) down for SECONDS (default 3), then back up
# Needs root. Nothing leaves this machine: the namespaces have no link to the host's network.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
STUBS="$REPO/stubs"
LAB="${LAB:-/tmp/ntlab}"
EXE="$REPO/src/bin/Release/net48/NTLinkTest.exe"
NS="ltpc ltr1 ltr2 ltnet"
NAMES="gateway.lan bng1.operadora.example google.com youtube.com facebook.com whatsapp.com netflix.com gov.br
 www.google.com www.google.com.br www.youtube.com web.whatsapp.com www.instagram.com www.netflix.com www.gov.br
 www.microsoft.com ipinfo.io api6.ipify.org speed.cloudflare.com speed.lab.example"

deps() {
  local pkgs="mono-complete xvfb xauth dnsmasq-base iproute2 openssl ca-certificates-mono gcc libc6-dev python3 x11-utils locales"
  if ! dpkg -s $pkgs >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $pkgs
  fi
  # without the pt_BR.UTF-8 locale Mono falls back to ASCII (Encoding.Default, console)
  locale -a | grep -qix 'pt_BR.utf8' || localedef -i pt_BR -f UTF-8 pt_BR.UTF-8
}

build() {
  cd "$REPO"
  if [ ! -f "$EXE" ] || [ -n "$(find src -path src/bin -prune -o -path src/obj -prune -o -type f -newer "$EXE" -print)" ]; then
    dotnet build src/NTLinkTest.csproj -c Release
  fi
  mkdir -p "$LAB/lib"
  [ -f stubs/iphlpapi.c ] || { echo "lab.sh: stubs/iphlpapi.c is missing" >&2; exit 1; }
  if [ ! -f "$LAB/lib/libiphlpapi.so" ] || [ stubs/iphlpapi.c -nt "$LAB/lib/libiphlpapi.so" ]; then
    gcc -shared -fPIC -O2 -o "$LAB/lib/libiphlpapi.so" stubs/iphlpapi.c
  fi
}

down() {
  local f p
  for f in "$LAB"/*.pid; do
    [ -f "$f" ] || continue
    p="$(cat "$f")"
    # only kill it if it still is the lab's server (the PID may have been reused)
    if [ -n "$p" ] && grep -qaE 'dnsmasq|labserver' "/proc/$p/cmdline" 2>/dev/null; then kill "$p" 2>/dev/null || true; fi
    rm -f "$f"
  done
  for n in $NS; do
    if ip netns list | grep -qw "^$n"; then
      for p in $(ip netns pids "$n"); do kill "$p" 2>/dev/null || true; done
      ip netns del "$n"
    fi
  done
  rm -rf /etc/netns/ltpc
}

# v4/v6 address on an interface in a namespace: addr NS IF ADDR4 ADDR6
addr() {
  ip -n "$1" addr add "$3" dev "$2"
  ip -n "$1" addr add "$4" dev "$2" nodad
  ip -n "$1" link set "$2" up
}

certs() {
  local san="" n
  for n in $NAMES; do san="$san,DNS:$n"; done
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=NT LinkTest Lab CA" \
    -keyout "$LAB/ca.key" -out "$LAB/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=lab-server" \
    -keyout "$LAB/server.key" -out "$LAB/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "${san#,}" > "$LAB/server.ext"
  openssl x509 -req -in "$LAB/server.csr" -CA "$LAB/ca.crt" -CAkey "$LAB/ca.key" -CAcreateserial \
    -days 30 -extfile "$LAB/server.ext" -out "$LAB/server.crt" 2>/dev/null
}

up() {
  down
  mkdir -p "$LAB/home/Documents" "$LAB/lib"
  # fresh private HOME each time, keeping reports saved under Documents
  find "$LAB/home" -mindepth 1 -maxdepth 1 ! -name Documents -exec rm -rf {} +
  for n in $NS; do ip netns add "$n"; ip -n "$n" link set lo up; done
  ip link add eth0 netns ltpc type veth peer name lan netns ltr1
  ip link add wan netns ltr1 type veth peer name cust netns ltr2
  ip link add inet netns ltr2 type veth peer name eth0 netns ltnet
  ip -n ltpc link set eth0 address 02:4c:54:00:00:10
  for n in ltpc ltr1 ltr2 ltnet; do
    ip netns exec "$n" sysctl -qw net.ipv6.conf.all.accept_dad=0 net.ipv6.conf.default.accept_dad=0 \
      net.ipv6.conf.all.keep_addr_on_down=1 net.ipv6.conf.default.keep_addr_on_down=1
  done
  for n in ltr1 ltr2; do
    ip netns exec "$n" sysctl -qw net.ipv4.ip_forward=1 net.ipv6.conf.all.forwarding=1 \
      net.ipv4.icmp_ratelimit=0 net.ipv6.icmp.ratelimit=0
  done
  ip netns exec ltpc sysctl -qw net.ipv4.ping_group_range="0 2147483647"
  # PC
  addr ltpc eth0 192.168.50.10/24 2001:db8:50::10/64
  ip -n ltpc route add default via 192.168.50.1
  ip -n ltpc -6 route add default via 2001:db8:50::1
  # customer's router
  addr ltr1 lan 192.168.50.1/24 2001:db8:50::1/64
  addr ltr1 wan 100.64.10.2/30 2001:db8:64::2/64
  ip -n ltr1 route add default via 100.64.10.1
  ip -n ltr1 -6 route add default via 2001:db8:64::1
  # operator's router
  addr ltr2 cust 100.64.10.1/30 2001:db8:64::1/64
  addr ltr2 inet 203.0.113.1/24 2001:db8:113::1/64
  ip -n ltr2 route add 192.168.50.0/24 via 100.64.10.2
  ip -n ltr2 -6 route add 2001:db8:50::/64 via 2001:db8:64::2
  # the internet
  addr ltnet eth0 203.0.113.10/24 2001:db8:113::10/64
  for a in 5 53 54 8 11 80; do ip -n ltnet addr add 203.0.113.$a/24 dev eth0; done
  for a in 80 8888 1111; do ip -n ltnet addr add 2001:db8:113::$a/64 dev eth0 nodad; done
  ip -n ltnet route add default via 203.0.113.1
  ip -n ltnet -6 route add default via 2001:db8:113::1
  # PC's name service
  mkdir -p /etc/netns/ltpc
  echo "nameserver 203.0.113.5" > /etc/netns/ltpc/resolv.conf
  { cat "$STUBS/lab-hosts"; echo "192.168.50.10   $(hostname)"; } > /etc/netns/ltpc/hosts
  # DNS of the connection (203.0.113.5) and the public DNS stand-ins (.53, .54)
  ip netns exec ltnet /usr/sbin/dnsmasq --no-resolv --no-hosts --addn-hosts="$STUBS/lab-hosts" \
    --local=/#/ --listen-address=203.0.113.5,203.0.113.53,203.0.113.54 --bind-interfaces --port=53 \
    --user=root --keep-in-foreground --log-facility="$LAB/dnsmasq.log" </dev/null >/dev/null 2>&1 &
  echo $! > "$LAB/dnsmasq.pid"
  # TLS: lab CA trusted by Mono in the private HOME, server cert for all the names
  certs
  HOME="$LAB/home" cert-sync --quiet --user "$LAB/ca.crt" >/dev/null
  ip netns exec ltnet nohup /usr/bin/python3 "$STUBS/labserver.py" "$LAB/server.crt" "$LAB/server.key" \
    >"$LAB/labserver.log" 2>&1 </dev/null &
  echo $! > "$LAB/labserver.pid"
  # program options (CRLF, "\n" inside a value written as backslash-n)
  {
    printf '%s\r\n' 'destinos=203.0.113.8  Google\n203.0.113.11  Cloudflare\nwww.google.com.br  Google (site)'
    printf '%s\r\n' 'dns_publicos=203.0.113.53 Google Public DNS\n203.0.113.54 Cloudflare DNS'
    printf '%s\r\n' 'alvos_ipv6=2001:db8:113::8888 Google (IPv6)\n2001:db8:113::1111 Cloudflare (IPv6)'
    [ -z "$LAB_SPEED_URL" ] || printf 'servidor_velocidade=%s\r\n' "$LAB_SPEED_URL"
  } > "$LAB/home/config.ini"
  # wait until the web server answers
  for i in $(seq 50); do
    ip netns exec ltnet bash -c 'exec 3<>/dev/tcp/203.0.113.80/443' 2>/dev/null && break
    sleep 0.1
  done
  for f in dnsmasq labserver; do
    kill -0 "$(cat "$LAB/$f.pid")" 2>/dev/null || { echo "lab.sh: $f did not start (see $LAB/$f.log)" >&2; exit 1; }
  done
  echo "lab up: PC namespace ltpc (192.168.50.10, 2001:db8:50::10), folder $LAB"
}

# run a command in the PC namespace with the program's environment
inpc() {
  ip netns exec ltpc env -u http_proxy -u https_proxy -u HTTP_PROXY -u HTTPS_PROXY -u no_proxy \
    HOME="$LAB/home" PATH="$STUBS:$PATH" LD_LIBRARY_PATH="$LAB/lib" TALTERIO_CONFIG="$LAB/home/config.ini" \
    NETSH_DIR="${NETSH_DIR:-$STUBS/wifi}" LAB="$LAB" LANG=pt_BR.UTF-8 MONO_IOMAP=all "$@"
}

case "$1" in
  deps) deps ;;
  build) build ;;
  up) up ;;
  down) down ;;
  run)
    shift
    deps; build; up
    trap down EXIT; trap 'exit 130' INT TERM
    set +e
    cd "$REPO"
    inpc xvfb-run -a -s "-screen 0 1600x1000x24" mono "$EXE" "$@"
    exit $?
    ;;
  test)
    deps; build
    cd "$REPO"
    dotnet build tests/NTLinkTest.Tests -c Release
    up
    trap down EXIT; trap 'exit 130' INT TERM
    set +e
    inpc DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DOTNET_CLI_UI_LANGUAGE=en DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" \
      NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" \
      xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/NTLinkTest.Tests -c Release --no-build
    exit $?
    ;;
  cut)
    ip -n ltr2 link set inet down
    sleep "${2:-3}"
    ip -n ltr2 link set inet up
    ;;
  *) echo "uso: $0 deps|build|up|down|run [args...]|test|cut [segundos]" >&2; exit 1 ;;
esac
