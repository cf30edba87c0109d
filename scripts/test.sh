#!/usr/bin/env bash
# Installs what is missing, builds PollStudio and its tests, starts it (scripts/start.sh) and runs every test.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"

packages="mono-runtime libmono-system-web4.0-cil mono-fastcgi-server4 nginx-light curl"
if ! dpkg -s $packages > /dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi
(cd stubs/mongod && npm ci --silent)
dotnet build src/PollStudio.csproj -nologo -v q
dotnet build tests/PollStudio.Tests.csproj -nologo -v q

bash scripts/start.sh
trap 'bash scripts/start.sh stop' EXIT
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
status=0
mono "$runner" tests/bin/PollStudio.Tests.dll -parallel none -xml /tmp/pollstudio/tests.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('/tmp/pollstudio/tests.xml').getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors'))} failed, {a.get('skipped')} skipped")
PY
exit $status
