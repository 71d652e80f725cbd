#!/usr/bin/env bash
# Stand-in for the launcher's update server: signs releases and serves them over HTTPS on this machine.
# Works in the current folder: signing-key.pem and public-key.pem (the trusted key), www/ (what is served).
#   update-server.sh publish LAUNCHER_FILE VERSION   signs and publishes a release
#   update-server.sh sign                            signs the manifest again, as it now stands
#   update-server.sh serve PORT                      serves www/ on 127.0.0.1:PORT
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
channel=www/stable/v2/qa-selfupdate

sign() {
  openssl dgst -sha256 -sign signing-key.pem "$channel/launcher-manifest.json" | base64 -w0 > "$channel/launcher-manifest.sig"
}

case "${1:-}" in
  publish)
    [[ -f signing-key.pem ]] || openssl ecparam -name prime256v1 -genkey -noout -out signing-key.pem
    openssl ec -in signing-key.pem -pubout -out public-key.pem 2>/dev/null
    sha=$(sha256sum "$2" | cut -c1-64)
    mkdir -p "$channel/files"
    cp "$2" "$channel/files/$sha.bin"
    printf '{"schema":1,"channel":"stable","version":"%s","size":%d,"sha256":"%s","url":"files/%s.bin"}\n' \
      "$3" "$(stat -c %s "$2")" "$sha" "$sha" > "$channel/launcher-manifest.json"
    sign ;;
  sign) sign ;;
  serve)
    mkdir -p www
    exec python3 -c '
import functools, http.server, ssl, sys
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory="www")
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[2] + "/updates.example.crt", sys.argv[2] + "/updates.example.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()' "$2" "$stubs" ;;
  *) echo "usage: $0 publish LAUNCHER_FILE VERSION | sign | serve PORT" >&2; exit 2 ;;
esac
