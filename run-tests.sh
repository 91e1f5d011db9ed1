#!/usr/bin/env bash
# Builds ReaderUtils and runs its tests under Mono against MariaDB on 127.0.0.1:3306 and the
# stand-ins of stubs/. Installs Debian's mono-devel and mariadb-server when they are missing.
set -euo pipefail
cd "$(dirname "$0")"

DB_USER=readerutils
DB_PASSWORD=readerutils
FLOW_PORT=8731
GEO_PORT=8732

missing=""
command -v mono >/dev/null || missing="$missing mono-devel"
command -v mysqld_safe >/dev/null || missing="$missing mariadb-server"
if [ -n "$missing" ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

if ! mysqladmin ping >/dev/null 2>&1; then
	mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
	mysqld_safe --user=mysql --bind-address=127.0.0.1 --port=3306 >/dev/null 2>&1 &
	for _ in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi

mysql <<SQL
DROP DATABASE IF EXISTS readerutils_test;
CREATE DATABASE readerutils_test;
DROP DATABASE IF EXISTS readerutils_empty;
CREATE DATABASE readerutils_empty;
CREATE USER IF NOT EXISTS '$DB_USER'@'%' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL ON readerutils_test.* TO '$DB_USER'@'%', '$DB_USER'@'localhost';
GRANT ALL ON readerutils_empty.* TO '$DB_USER'@'%', '$DB_USER'@'localhost';
SQL
mysql readerutils_test < sql/schema.sql

dotnet build ReaderUtils.sln

mono stubs/bin/Debug/net48/ReaderUtils.Stubs.exe $FLOW_PORT $GEO_PORT &
STUBS_PID=$!
trap 'kill $STUBS_PID' EXIT
for port in $FLOW_PORT $GEO_PORT; do
	for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 1; done
done

export GOOGLE_API_KEY=test-key
export GOOGLE_GEO_SERVER=http://127.0.0.1:$GEO_PORT
dotnet test ReaderUtils.sln --no-build
