#!/usr/bin/env bash
# Builds ToolControl.sln and runs both test projects: the net10.0 tests with dotnet test,
# the net48 (service side) tests with xunit.runner.console under Mono, on the SQL Server stand-in.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1 || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
    sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y mono-complete xvfb python3-aiosmtpd
fi
dotnet build ToolControl.sln -c Release -nologo
dotnet test tests/UnitTests/UnitTests.csproj -c Release --no-build -nologo
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
# The service tests run on the SQL Server stand-in (stubs/SqlServer), started here on a fresh folder and stopped after.
port=${TOOLCONTROL_SQL_PORT:-1433}
standin_data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServerStandIn.dll "$port" "$standin_data" > "$standin_data/stand-in.log" 2>&1 &
standin=$!
# The mail the service sends goes to an SMTP server on this machine (Debian's python3-aiosmtpd), kept as a Maildir.
smtp_port=${TOOLCONTROL_SMTP_PORT:-2525}
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:"$smtp_port" -c aiosmtpd.handlers.Mailbox "$standin_data/mailbox" > "$standin_data/smtp.log" 2>&1 &
smtp=$!
trap 'kill $standin $smtp 2>/dev/null || true; rm -rf "$standin_data"' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null && break; sleep 0.2; done
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/"$smtp_port") 2>/dev/null && break; sleep 0.2; done
export TOOLCONTROL_SQL_SERVER="127.0.0.1,$port" TOOLCONTROL_SMTP_PORT="$smtp_port" TOOLCONTROL_SMTP_MAILBOX="$standin_data/mailbox"
# Each test runs in a process of its own: SystemService's Mediator is static, and a ServiceHost under Mono cannot be
# closed without risk to the process (the tests' hosts stay open until it ends). A test that fails runs once more:
# Mono's NetTcp can garble a reply that crosses a callback on the same session (XmlBinaryReaderSession), or hang.
run_test() {
    timeout 600 mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
        tests/ServiceTests/bin/Release/net48/ServiceTests.dll -noshadow -parallel none -method "*.$1"
}
failed=0
for test in $(grep -rh -A4 '\[\(Fact\|Theory\)' tests/ServiceTests --include=*.cs | sed -n 's/^ *public [a-zA-Z ]* \([A-Za-z0-9_]*\)(.*/\1/p'); do
    run_test "$test" || run_test "$test" || failed=1
done
exit $failed
