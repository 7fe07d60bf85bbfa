#!/usr/bin/env bash
# Builds the library into example/bin, starts the SQL Server stand-in, fastcgi-mono-server4 and nginx
# on 127.0.0.1 at the ports that example/web.config and example/nginx.conf set, and prints the page's address.
# "bash run.sh test" runs all the tests against them instead. Stopping it stops all three.
set -e
cd "$(dirname "$0")"
db_port=$(grep -o '127.0.0.1,[0-9]*' example/web.config | cut -d, -f2)
fastcgi_port=$(grep -o 'fastcgi_pass 127.0.0.1:[0-9]*' example/nginx.conf | cut -d: -f2)
http_port=$(grep -o 'listen 127.0.0.1:[0-9]*' example/nginx.conf | cut -d: -f2)
export DB=$(grep -o 'Server=127.0.0.1[^"]*' example/web.config) SITE=http://127.0.0.1:$http_port/

dotnet build tests
mkdir -p example/bin
cp src/datasource/bin/Debug/net48/Vote.dll example/bin/

trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
mono stubs/bin/Debug/net48/SqlServer.exe "$db_port" &
fastcgi-mono-server4 /applications=/:"$PWD/example" /socket=tcp:127.0.0.1:"$fastcgi_port" &
nginx -p "$PWD/example" -c nginx.conf -g 'daemon off;' &
for port in "$db_port" "$fastcgi_port" "$http_port"; do
	until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.5; done
done

if [ "$1" = test ]; then
	dotnet test tests --no-build
else
	echo "The poll: ${SITE}Default.aspx (Ctrl-C stops it)"
	wait
fi
