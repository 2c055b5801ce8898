#!/bin/sh
# Builds the program and starts it under mono-service with the stand-ins of stubs/, in a fresh
# stand-in folder (the first argument, default ./standin): the location device file, the device's
# hardware ID, a receiver on COM3 at 9600 baud, and a registry naming that port.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:-standin}
rm -rf "$dir"
mkdir -p "$dir/registry/LocalMachine/239.17.17.17"
dir=$(cd "$dir" && pwd)
dotnet build "$root/src/LocationService.csproj" -c Release -nologo -v q
: > "$dir/Unknown"
printf '%08x-0000-0000-0000-000000000000\n' 8347 > "$dir/hardware-id"
echo "COM3 9600" > "$dir/receiver"
cat > "$dir/registry/LocalMachine/239.17.17.17/values.xml" <<'XML'
<values>
<value name="https://0.0.0.0:44472/" type="int">1</value>
<value name="https://0.0.0.0:44470/loc" type="string">GNSS receiver (COM3)</value>
</values>
XML
echo "Stand-in folder: $dir"
export GNSS_STANDIN_DIR="$dir" MONO_REGISTRY_PATH="$dir/registry"
exec mono-service --no-daemon -l:"$dir/service.lock" -d:"$dir" "$root/src/bin/Release/net48/LocationService.exe"
