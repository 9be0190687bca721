# Stand-in for the release channel: an HTTPS server of static files on localhost only.
# Usage: python3 stubs/channel_server.py PORT FOLDER
# Makes a self-signed certificate for localhost beside this file where none exists, and has
# Mono trust it (cert-sync --user). Each certificate has a subject of its own, as Mono's store loses
# one that replaces another of the same subject.
import functools, http.server, os, ssl, subprocess, sys

here = os.path.dirname(os.path.abspath(__file__))
cert, key = os.path.join(here, 'localhost.pem'), os.path.join(here, 'localhost.key')
if not os.path.exists(cert):
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365', '-subj', '/O=%s/CN=localhost' % os.urandom(8).hex(),
                    '-addext', 'subjectAltName=DNS:localhost', '-keyout', key, '-out', cert], check=True, capture_output=True)
    subprocess.run(['cert-sync', '--user', cert], check=True, capture_output=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[2])
server = http.server.ThreadingHTTPServer(('localhost', int(sys.argv[1])), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
