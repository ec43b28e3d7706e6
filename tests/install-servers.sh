# Installs Debian's packages that the test servers need, when they are missing.
set -e
packages="proftpd-core proftpd-mod-crypto proftpd-mod-proxy dante-server tinyproxy openssl openssh-client"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
