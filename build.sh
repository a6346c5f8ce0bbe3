#!/usr/bin/env bash
# Installs what is missing (Mono, gcc), restores, builds everything and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v mcs >/dev/null || ! command -v gcc >/dev/null || ! command -v python3 >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete gcc python3 >/dev/null
fi

dotnet build PrisaRix.sln -nologo -v:q

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:${TMPDIR:-/tmp}/prisarix-eventlog"
cd tests/bin/Debug/net48
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" PrisaRix.Tests.dll -noshadow -parallel none -xml results.xml
status=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('results.xml').getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))
PY
exit $status
