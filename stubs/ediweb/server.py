#!/usr/bin/env python3
"""STAND-IN for the maker's EDIWeb portal/API and update server, which can't be had here.

Serves on 127.0.0.1 (TLS on 443, plain HTTP on 80) the calls EDI Agente makes, working every
answer out of a data folder named on the command line:

  clients/<cxa>.json           flags of a client: ediweb_enabled, sync_inbound, sync_outbound,
                               require_approval
  uploads/<cxa>/<type>/<system>/<file>   files received through /api/files/upload
  approvals/<cxa>/<file>.json  a decision on an uploaded file: {"status": "approved" or
                               "rejected", "reason": ...}; given once, then moved to given/
  sessions/<token>.json        portal sessions made by /api/autologin
  broadcast.json               {"mensagem": ..., "tipo": ...}
  updates/version.json and the files it names, served under /edi-updates/
  install-logs/<filename>      reports posted to the log receiver

Usage: server.py DATA_FOLDER [TLS_CERT_AND_KEY_PEM]
"""
import base64, html, json, os, re, secrets, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = os.path.abspath(sys.argv[1])


def caminho(*partes):
    return os.path.join(DATA, *partes)


def ler_json(p):
    try:
        with open(p, encoding='utf-8') as f:
            return json.load(f)
    except (OSError, ValueError):
        return None


def seguro(nome):
    return re.sub(r'[^\w.\-]', '_', nome or '')


class Handler(BaseHTTPRequestHandler):
    def responder(self, status, corpo, tipo='application/json; charset=utf-8'):
        if not isinstance(corpo, bytes):
            corpo = (json.dumps(corpo) if tipo.startswith('application/json') else corpo).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', tipo)
        self.send_header('Content-Length', str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def cliente(self, cxa):
        return ler_json(caminho('clients', seguro(cxa) + '.json')) if cxa else None

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == '/api/ediweb/client/permissions':
            flags = self.cliente(q.get('cxa_number'))
            if flags is None:
                return self.responder(404, {'error': 'Cliente não encontrado'})
            return self.responder(200, {k: bool(flags.get(k)) for k in
                                        ('ediweb_enabled', 'sync_inbound', 'sync_outbound', 'require_approval')})
        if url.path == '/api/ediweb/client/pending-approvals':
            return self.responder(200, {'notifications': self.decisoes(seguro(q.get('cxa_number')))})
        if url.path == '/api/ediweb/client/broadcast':
            return self.responder(200, ler_json(caminho('broadcast.json')) or {'mensagem': None})
        if url.path.startswith('/session/'):
            sessao = ler_json(caminho('sessions', seguro(url.path[len('/session/'):]) + '.json'))
            if sessao is None:
                return self.responder(404, 'Sessão inválida', 'text/plain; charset=utf-8')
            return self.pagina(f"EDIWeb (stand-in) - cliente cxa_{sessao['cxa']} - {sessao['redirect'] or 'portal'}")
        if url.path == '/login':
            return self.pagina('EDIWeb (stand-in) - login')
        if url.path.startswith('/edi-updates/'):
            arquivo = caminho('updates', seguro(url.path[len('/edi-updates/'):]))
            if os.path.isfile(arquivo):
                with open(arquivo, 'rb') as f:
                    return self.responder(200, f.read(), 'application/octet-stream')
        return self.responder(404, {'error': 'Não encontrado'})

    def do_POST(self):
        tamanho = int(self.headers.get('Content-Length') or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(tamanho).decode('utf-8')).items()}
        path = urlparse(self.path).path
        if path == '/api/autologin':
            flags = self.cliente(form.get('cxa_number'))
            if not flags or not flags.get('ediweb_enabled'):
                return self.responder(403, {'error': 'Cliente sem acesso ao EDIWeb'})
            token = secrets.token_hex(16)
            os.makedirs(caminho('sessions'), exist_ok=True)
            with open(caminho('sessions', token + '.json'), 'w', encoding='utf-8') as f:
                json.dump({'cxa': form['cxa_number'], 'redirect': form.get('redirect')}, f)
            esquema = 'https' if isinstance(self.connection, ssl.SSLSocket) else 'http'
            return self.responder(200, {'url': f"{esquema}://{self.headers.get('Host')}/session/{token}"})
        if path == '/api/files/upload':
            if self.cliente(form.get('cxa_number')) is None:
                return self.responder(404, {'message': 'Cliente não encontrado'})
            pasta = caminho('uploads', seguro(form['cxa_number']), seguro(form.get('type')), seguro(form.get('system')))
            os.makedirs(pasta, exist_ok=True)
            with open(os.path.join(pasta, seguro(form.get('filename'))), 'wb') as f:
                f.write(base64.b64decode(form.get('file_content', '')))
            return self.responder(200, {'success': True})
        if path == '/edi-updates/log-install-cxa/log-receiver.php':
            os.makedirs(caminho('install-logs'), exist_ok=True)
            with open(caminho('install-logs', seguro(form.get('filename'))), 'w', encoding='utf-8') as f:
                f.write(form.get('content', ''))
            return self.responder(200, {'success': True})
        return self.responder(404, {'error': 'Não encontrado'})

    def decisoes(self, cxa):
        pasta = caminho('approvals', cxa)
        enviados = set()
        for raiz, _, arquivos in os.walk(caminho('uploads', cxa, 'outbound')):
            enviados.update(arquivos)
        resultado = []
        for nome in sorted(os.listdir(pasta)) if os.path.isdir(pasta) else []:
            decisao = ler_json(os.path.join(pasta, nome))
            arquivo = nome[:-len('.json')]
            if decisao is None or arquivo not in enviados:
                continue
            resultado.append({'filename': arquivo, 'status': decisao.get('status'), 'reason': decisao.get('reason', '')})
            os.makedirs(os.path.join(pasta, 'given'), exist_ok=True)
            os.replace(os.path.join(pasta, nome), os.path.join(pasta, 'given', nome))
        return resultado

    def pagina(self, titulo):
        self.responder(200, f'<html><body><h1>{html.escape(titulo)}</h1></body></html>', 'text/html; charset=utf-8')


def main():
    os.makedirs(DATA, exist_ok=True)
    servidores = [ThreadingHTTPServer(('127.0.0.1', 80), Handler)]
    if len(sys.argv) > 2:
        tls = ThreadingHTTPServer(('127.0.0.1', 443), Handler)
        contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        contexto.load_cert_chain(sys.argv[2])
        tls.socket = contexto.wrap_socket(tls.socket, server_side=True)
        servidores.append(tls)
    for s in servidores[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    servidores[0].serve_forever()


if __name__ == '__main__':
    main()
