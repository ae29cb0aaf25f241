#!/usr/bin/env bash
# Sets up the local tracker database (MariaDB, installed where missing) and the Trafilog stand-in,
# then runs the batch; "bash run.sh test" runs the tests instead. Run as root.
set -e
cd "$(dirname "$0")"
command -v mariadbd >/dev/null || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server; }
service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS tracker; CREATE USER IF NOT EXISTS recalva@localhost IDENTIFIED BY 'recalva'; GRANT ALL ON tracker.* TO recalva@localhost"
mariadb tracker < db/schema.sql
export RECALVA_DB="server=127.0.0.1;database=tracker;uid=recalva;pwd=recalva" TRAFILOG_URL=http://127.0.0.1:8082 TRAFILOG_REPORTS=$PWD/reports.csv
dotnet build -v q src
dotnet build -v q stubs/Trafilog
touch reports.csv
dotnet stubs/Trafilog/bin/Debug/net10.0/Trafilog.dll --urls $TRAFILOG_URL --reports $TRAFILOG_REPORTS >/dev/null &
trap "kill $!" EXIT
until (: >/dev/tcp/127.0.0.1/8082) 2>/dev/null; do sleep 1; done
if [ "$1" = test ]; then dotnet test tests; else dotnet src/bin/Debug/net10.0/RecalVA.dll; fi
