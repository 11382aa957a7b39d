#!/usr/bin/env bash
# Makes a throw-away signed Velopack feed in DIR for /update-feed-test: a one-file CalraVelPilot
# 0.5.1 full package, releases.win.json, policy.json and its detached signature policy.p7s, signed
# by a certificate made here and never kept. Prints the signer's thumbprint.
set -euo pipefail
dir=$1
mkdir -p "$dir"
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -keyout signer.key -out signer.pem -days 2 -subj "/CN=CalraVel feed test" 2>/dev/null
package=CalraVelPilot-0.5.1-full.nupkg
python3 - "$package" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as z:
    z.writestr("CalraVelPilot.nuspec", '<?xml version="1.0"?><package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd"><metadata>'
               '<id>CalraVelPilot</id><version>0.5.1</version><title>CalraVelPilot</title><authors>test</authors>'
               '<description>test</description><channel>win</channel></metadata></package>')
    z.writestr("lib/app/readme.txt", "CalraVelPilot 0.5.1\n")
PY
sha256=$(sha256sum "$package" | cut -d' ' -f1)
sha1=$(sha1sum "$package" | cut -d' ' -f1)
size=$(stat -c %s "$package")
cat > releases.win.json <<JSON
{"Assets":[{"PackageId":"CalraVelPilot","Version":"0.5.1","Type":"Full","FileName":"$package","SHA1":"${sha1^^}","SHA256":"${sha256^^}","Size":$size}]}
JSON
cat > policy.json <<JSON
{"packageId":"CalraVelPilot","enabled":true,"version":"0.5.1","sha256":"$sha256","rolloutPercent":100,"expiresUtc":"$(date -u -d tomorrow +%Y-%m-%dT%H:%M:%SZ)"}
JSON
openssl cms -sign -binary -in policy.json -signer signer.pem -inkey signer.key -outform DER -md sha256 -out policy.p7s
openssl x509 -in signer.pem -noout -fingerprint -sha1 | sed 's/.*=//; s/://g'
rm signer.key signer.pem
