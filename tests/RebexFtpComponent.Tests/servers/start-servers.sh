# Starts the ProFTPD test servers in the foreground: bash start-servers.sh STATE_DIR
# Ports: TEST_PORT_BASE (2100) + 21 FTP and explicit FTPS, + 90 implicit FTPS, + 22 SFTP, + 23 SFTP key+password.
set -e
[ -n "$1" ] || { echo "usage: $0 STATE_DIR" >&2; exit 2; }
mkdir -p "$1"
S=$(cd "$1" && pwd)
CONF=$(cd "$(dirname "$0")" && pwd)/proftpd.conf
export SERVERS_DIR="$S"
B=${TEST_PORT_BASE:-2100}
export FTP_PORT=$((B + 21)) FTP_PROXY_PORT=$((B + 25)) SFTP_PORT=$((B + 22)) SFTP_KEY_AND_PASSWORD_PORT=$((B + 23)) IMPLICIT_FTPS_PORT=$((B + 90))
cd "$S"
chmod 755 .
mkdir -p home/tester home/anonymous
chown 1000:1000 home/tester
chown 1001:1001 home/anonymous
if [ ! -f passwd ]; then
  echo "tester:$(openssl passwd -1 secret):1000:1000::$S/home/tester:/bin/false" > passwd
  echo "anonymous:$(openssl passwd -1 anonymous):1001:1001::$S/home/anonymous:/bin/false" >> passwd
  echo "proxyuser:$(openssl passwd -1 proxypass):1002:1002::$S:/bin/false" >> passwd
  chmod 600 passwd
fi
[ -f group ] || printf 'tester:x:1000:\nanonymous:x:1001:\n' > group
[ -f server.crt ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout server.key -out server.crt \
  -subj "/C=US/O=RebexFtpComponent Tests/CN=localhost" -addext "subjectAltName=DNS:localhost" 2>/dev/null
chmod 600 server.key
[ -f ssh_host_rsa_key ] || ssh-keygen -q -m PEM -t rsa -b 2048 -N '' -f ssh_host_rsa_key
[ -f client_rsa ] || ssh-keygen -q -m PEM -t rsa -b 2048 -N '' -f client_rsa
[ -f client_rsa_enc ] || ssh-keygen -q -m PEM -t rsa -b 2048 -N keypass -f client_rsa_enc
[ -f other_rsa ] || ssh-keygen -q -m PEM -t rsa -b 2048 -N '' -f other_rsa
if [ ! -f authorized_keys ]; then
  ssh-keygen -e -f client_rsa.pub > authorized_keys
  ssh-keygen -e -f client_rsa_enc.pub >> authorized_keys
fi
# The proxies: dante (SOCKS4, SOCKS5 with or without the system user proxyuser), tinyproxy (HTTP CONNECT).
id proxyuser >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin proxyuser
echo proxyuser:proxypass | chpasswd
printf '%s\n' "logoutput: $S/danted.log" "internal: 127.0.0.1 port = $((B + 81))" "external: 127.0.0.1" \
  "socksmethod: username none" "clientmethod: none" "user.privileged: root" "user.unprivileged: nobody" \
  "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }" "socks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 log: connect }" > danted.conf
printf '%s\n' "Port $((B + 82))" "Listen 127.0.0.1" "Timeout 60" "LogFile \"$S/tinyproxy.log\"" "LogLevel Connect" \
  "Allow 127.0.0.1" "BasicAuth proxyuser proxypass" > tinyproxy.conf
touch tinyproxy.log && chmod 666 tinyproxy.log
danted -f danted.conf -p danted.pid &
tinyproxy -d -c tinyproxy.conf &
# + 91 on 127.0.0.2: explicit FTPS with an expired certificate.
export EXPIRED_FTPS_PORT=$((B + 91))
[ -f expired.crt ] || { touch index.txt; openssl req -new -key server.key -subj /CN=localhost | openssl ca -batch -notext \
  -config <(printf '[ca]\ndefault_ca=c\n[c]\ndatabase=index.txt\nnew_certs_dir=.\nrand_serial=1\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n') \
  -selfsign -keyfile server.key -in /dev/stdin -out expired.crt -startdate 20200101000000Z -enddate 20210101000000Z 2>/dev/null; }
exec proftpd -n -c "$CONF" >>proftpd.log 2>&1
