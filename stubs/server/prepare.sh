#!/usr/bin/env bash
# Prepares the stand-in update server folder (stands in for the vendor's update server): builds the sample update
# packages (tools/Dup.cs, listed in src/dups.list) with mcs, signs the BIOS and setup packages with a test
# certificate whose subject names Torritix (makecert/cert2spc/signcode from mono-complete), fills each catalog's
# sizes and MD5 checksums from the built files, and gzips the product, devices and drivers catalogs.
# Then writes the sample machine's installed programs ([Uninstall] sections) into Mono's emulated registry
# (skip with PRISARIX_SKIP_REGISTRY=1).
#
# Usage: stubs/server/prepare.sh [output folder]     (default: stubs/server/www; serve it with serve.sh)
# Served layout: catalog/CatalogPC.xml (gzip), catalog/devices/<ID>.gz, catalog/drivers/<ID>.gz, catalog/Apps.xml,
#                appconfig/AppConfig.xml, dups/... (the packages).
# Needs: mono-complete (mcs, mono, makecert, cert2spc, signcode), python3.
set -euo pipefail

here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/www}"
build="$here/build"
machine="${PRISARIX_MACHINE:-$here/../machine/sample.machine}"

rm -rf "$out"
mkdir -p "$out/catalog/devices" "$out/catalog/drivers" "$out/appconfig" "$out/dups" "$build/dups"

# Test code-signing certificate (self-signed, made once per checkout).
if [ ! -f "$build/torritix-test.spc" ]; then
    makecert -n "CN=Torritix Inc. Test Code Signing, O=Torritix Inc." -r -sv "$build/torritix-test.pvk" "$build/torritix-test.cer" >/dev/null
    cert2spc "$build/torritix-test.cer" "$build/torritix-test.spc" >/dev/null
fi

# Update packages.
grep -v '^#' "$here/src/dups.list" | while read -r path code signing package; do
    [ -n "$path" ] || continue
    target="$out/dups/$path"
    mkdir -p "$(dirname "$target")"
    printf 'static partial class Dup\n{\n    private const string Package = "%s";\n    private const int ExitCode = %d;\n}\n' "$package" "$code" > "$build/dups/$package.cs"
    mcs -nologo -target:exe -out:"$target" "$here/tools/Dup.cs" "$build/dups/$package.cs"
    if [ "$signing" = signed ]; then
        mkdir -p "$(dirname "$target")/unsigned"
        cp "$target" "$(dirname "$target")/unsigned/"
        signcode -spc "$build/torritix-test.spc" -v "$build/torritix-test.pvk" -a sha1 -\$ commercial "$target" >/dev/null
        rm -f "$target.bak"
    fi
done

# Catalogs: {{size:<path under dups>}} and {{md5:<path under dups>}} become the served file's size and MD5 (hex).
python3 - "$here/src" "$out" <<'PY'
import gzip, hashlib, os, re, sys
src, out = sys.argv[1], sys.argv[2]

def fill(text):
    def value(m):
        data = open(os.path.join(out, "dups", m.group(2)), "rb").read()
        return str(len(data)) if m.group(1) == "size" else hashlib.md5(data).hexdigest().upper()
    return re.sub(r"\{\{(size|md5):([^}]+)\}\}", value, text).encode("utf-8")

def write(rel_src, rel_out, zipped):
    data = fill(open(os.path.join(src, rel_src), encoding="utf-8").read())
    with open(os.path.join(out, rel_out), "wb") as f:
        f.write(gzip.compress(data, mtime=0) if zipped else data)

write("catalog/CatalogPC.xml", "catalog/CatalogPC.xml", True)
for kind in ("devices", "drivers"):
    for name in sorted(os.listdir(os.path.join(src, "catalog", kind))):
        write(os.path.join("catalog", kind, name), os.path.join("catalog", kind, name[:-4] + ".gz"), True)
write("catalog/Apps.xml", "catalog/Apps.xml", False)
write("appconfig/AppConfig.xml", "appconfig/AppConfig.xml", False)
os.makedirs(os.path.join(out, "test", "appconfig"), exist_ok=True)
write("test/appconfig/AppConfig.xml", "test/appconfig/AppConfig.xml", False)
PY

# The sample machine's installed programs, in Mono's emulated registry.
if [ "${PRISARIX_SKIP_REGISTRY:-0}" != 1 ]; then
    mcs -nologo -out:"$build/InstallPrograms.exe" "$here/tools/InstallPrograms.cs"
    mono "$build/InstallPrograms.exe" "$machine"
fi

echo "Prepared $out"
