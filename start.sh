#!/bin/bash
# Builds the room calendar and starts it with the stand-ins of stubs/, all on 127.0.0.1:
# slapd with the rooms (3890), the Exchange stand-in (8081), fastcgi-mono-server4 (9000)
# and nginx (8080). A second run stops what the first one started.
set -e
cd "$(dirname "$0")"
run=/tmp/room-calendar

for pid in $run/*.pid; do [ -f $pid ] && kill $(cat $pid) 2>/dev/null || true; done
sleep 1
rm -rf $run
mkdir -p $run/tmp
ln -s "$PWD/Web" $run/www

dotnet build ExchangeProbe/ExchangeProbe.csproj -nologo -v q
dotnet build stubs/Exchange/Exchange.csproj -nologo -v q

sed "s|@DIR@|$run|" stubs/directory/slapd.conf > $run/slapd.conf
slapadd -f $run/slapd.conf -l stubs/directory/rooms.ldif
slapd -f $run/slapd.conf -h ldap://127.0.0.1:3890/

mono stubs/Exchange/bin/Debug/net48/Exchange.exe http://127.0.0.1:8081/ stubs/Exchange/bookings.xml \
    < /dev/null > $run/exchange.log 2>&1 &
echo $! > $run/exchange.pid
fastcgi-mono-server4 /applications=/:$run/www /socket=tcp:127.0.0.1:9000 \
    < /dev/null > $run/fastcgi.log 2>&1 &
echo $! > $run/fastcgi.pid
nginx -p $run/ -c "$PWD/stubs/nginx/nginx.conf"

# The first request compiles the page.
for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/ && break
    sleep 1
done
curl -sf -o /dev/null http://127.0.0.1:8080/
echo "The room calendar: http://127.0.0.1:8080/"
