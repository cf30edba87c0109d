#!/usr/bin/env bash
# Installs what is missing, builds PollStudio and its tests, starts it (scripts/start.sh) and runs every test.
set -e
cd "$(dirname "$0")/.."
dpkg -s pspp > /dev/null 2>&1 || (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq pspp > /dev/null)
bash scripts/start.sh
trap 'bash scripts/start.sh stop' EXIT
dotnet build tests/PollStudio.Tests.csproj -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
status=0
mono "$runner" tests/bin/PollStudio.Tests.dll -parallel none -xml /tmp/pollstudio/tests.xml || status=$?
python3 -c "
import xml.etree.ElementTree as ET
a = ET.parse('/tmp/pollstudio/tests.xml').getroot().find('assembly')
print(a.get('passed'), 'passed,', int(a.get('failed')) + int(a.get('errors')), 'failed')"
exit $status
