#!/usr/bin/env bash
# Serves the prepared stand-in update server folder (run prepare.sh first) on http://localhost:8642/ (the service's
# shipped UpdateServerUri), or on the port given as $1.
# Usage: stubs/server/serve.sh [port] [folder]     (default folder: stubs/server/www)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
folder="${2:-$here/www}"
[ -f "$folder/catalog/CatalogPC.xml" ] || { echo "Not prepared: $folder (run $here/prepare.sh)" >&2; exit 1; }
exec python3 -m http.server --bind localhost --directory "$folder" "${1:-8642}"
