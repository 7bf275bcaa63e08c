#!/usr/bin/env python3
"""Stand-in for the shop's TPV server (with its card terminal) and for the cloud kiosk service.

Both listen on 127.0.0.1 only: the TPV server on port 4406 over https (the kiosk fixes that port; its
certificate is tpv-cert.pem and tpv-key.pem beside this file, made by services.sh), the cloud service on
the port given by --cloud-port (the kiosk finds it through kiosko.ini's cloud_url).
Staff, the cloud account, the card payment modes, the terminal's limit and the products come from
tpv-data.json beside this file; registered devices are kept in tpv-devices.json beside it, so that a
saved kiosk configuration outlives a restart. Standard library only."""
import argparse, base64, hashlib, hmac, html, json, os, re, secrets, ssl, threading, time, uuid
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = json.load(open(os.path.join(HERE, "tpv-data.json"), encoding="utf-8"))
DEVICES = os.path.join(HERE, "tpv-devices.json")
GRANT_SECONDS = 600
lock = threading.Lock()
grants, sessions, sales = {}, {}, {}
devices = json.load(open(DEVICES, encoding="utf-8")) if os.path.exists(DEVICES) else {}


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def signature(key, *parts):
    return hmac.new(key.encode(), "|".join(str(part) for part in parts).encode(), hashlib.sha256).hexdigest()


def document_key(sale):
    return hashlib.sha256(("document|" + sale).encode()).hexdigest()


def live_grant(grant):
    with lock:
        if grants.get(grant, 0) < time.time():
            raise Refused(403, "grant expired or unknown")


class Handler(BaseHTTPRequestHandler):
    def body(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        if "json" in (self.headers.get("Content-Type") or ""):
            return json.loads(raw or "{}")
        return {key: values[0] for key, values in parse_qs(raw).items()}

    def answer(self, status, data, content_type="application/json; charset=utf-8", cookie=None):
        raw = data.encode("utf-8") if isinstance(data, str) else json.dumps(data).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(raw)))
        self.send_header("Cache-Control", "no-store")
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.end_headers()
        self.wfile.write(raw)

    def handle_request(self, method):
        url = urlsplit(self.path)
        try:
            route = self.routes().get((method, url.path))
            if route is None:
                raise Refused(404, "not found")
            route(parse_qs(url.query))
        except Refused as error:
            self.answer(error.status, {"error": str(error)})
        except (ValueError, KeyError, TypeError) as error:
            self.answer(400, {"error": "invalid request: %s" % error})

    def do_GET(self):
        self.handle_request("GET")

    def do_POST(self):
        self.handle_request("POST")


class TpvHandler(Handler):
    """The shop's TPV server: staff logins, the kiosk's configuration and the card terminal."""

    def routes(self):
        return {("POST", "/kiosko/admin-auth.php"): self.auth, ("POST", "/kiosko/admin-cloud.php"): self.cloud,
                ("POST", "/kiosko/admin-config.php"): self.config, ("POST", "/kiosko/cloud-payment.php"): self.payment}

    def auth(self, query):
        form = self.body()
        user = DATA["staff"].get(form.get("employee", ""))
        if not user or not hmac.compare_digest(user["password"], form.get("password", "")) or form.get("purpose") not in user["rights"]:
            return self.answer(200, {"ok": False})
        grant = secrets.token_hex(24)
        with lock:
            grants[grant] = time.time() + GRANT_SECONDS
        self.answer(200, {"ok": True, "configurationGrant": grant, "canExit": "exit" in user["rights"], "paymentModes": DATA["paymentModes"]})

    def cloud(self, query):
        live_grant(self.body().get("grant", ""))
        account = DATA["cloud"]
        self.answer(200, {"user": account["user"], "password": account["password"], "nif": account["nif"], "local": str(account["local"])})

    def config(self, query):
        form = self.body()
        live_grant(form.get("grant", ""))
        device, card = form["id"], form.get("card") == "1"
        if not re.fullmatch(r"[a-f0-9]{32}", device):
            raise Refused(400, "invalid device")
        if card and form.get("mode") not in [mode["id"] for mode in DATA["paymentModes"]]:
            raise Refused(400, "card payment needs one of the payment modes")
        entry = {"counter": form.get("counter") == "1", "card": card, "mode": form.get("mode", "") if card else "",
                 "deviceToken": secrets.token_hex(16), "connectorKey": secrets.token_hex(32)}
        with lock:
            devices[device] = entry
            with open(DEVICES, "w", encoding="utf-8") as file:
                json.dump(devices, file)
        self.answer(200, {"deviceToken": entry["deviceToken"], "connectorKey": entry["connectorKey"]})

    def payment(self, query):
        request = self.body()
        with lock:
            device = devices.get(request.get("device"))
        if not device or not device["card"]:
            raise Refused(403, "device not registered for card payments")
        ticket = request["ticket"]
        sale, amount = str(ticket["sale"]), ticket["amount"]
        # The card terminal: it approves a whole amount of cents from 1 to its limit and refuses the rest.
        if not isinstance(amount, int) or isinstance(amount, bool) or not 0 < amount <= DATA["terminal"]["maxAmount"]:
            raise Refused(402, "the card terminal refused the amount")
        authorization = "%06d" % secrets.randbelow(1000000)
        attestation = {"device": request["device"], "sale": sale, "amount": amount, "mode": device["mode"], "authorization": authorization,
                       "signature": signature(device["connectorKey"], request["device"], sale, amount, authorization)}
        self.answer(200, {"attestation": attestation})


PAGE_TEXTS = {
    "es": {"order": "Tu pedido", "card": "Pagar con tarjeta", "counter": "Pagar en caja", "terminal": "Sigue las instrucciones del datáfono",
           "paid": "Pagado con tarjeta", "atCounter": "Tu pedido está enviado a cocina. Paga en caja.", "ask": "¿Quieres imprimir tu comprobante?",
           "print": "Imprimir", "noPrint": "No imprimir", "printed": "Comprobante impreso", "total": "Total", "next": "Nuevo pedido",
           "empty": "Añade algún producto", "signIn": "Acceso a Sysafen Cloud", "user": "Usuario Cloud", "password": "Contraseña Sysafen Cloud",
           "local": "Local", "enter": "Acceder", "receipt": "Comprobante del pedido"},
    "en": {"order": "Your order", "card": "Pay by card", "counter": "Pay at the counter", "terminal": "Follow the instructions on the card terminal",
           "paid": "Paid by card", "atCounter": "Your order has been sent to the kitchen. Pay at the counter.", "ask": "Would you like to print your receipt?",
           "print": "Print", "noPrint": "Do not print", "printed": "Receipt printed", "total": "Total", "next": "New order",
           "empty": "Add a product", "signIn": "Sign in to Sysafen Cloud", "user": "Cloud user", "password": "Sysafen Cloud password",
           "local": "Location", "enter": "Log in", "receipt": "Order receipt"},
}

PAGE = """<!doctype html><html lang="%(lang)s"><head><meta charset="utf-8"><title>Kiosko</title><style>
body{font-family:sans-serif;margin:0;background:#f7f6f0;color:#212529}header{background:#005eb8;color:#fff;padding:16px 24px}main{padding:16px 24px}
button{font-size:18px;padding:14px 20px;margin:6px;border:0;border-radius:8px;background:#e2e6ec}button.main{background:#005eb8;color:#fff}
#status{font-size:20px;margin:12px 0}#local-receipt{background:#fff;padding:8px;width:300px;font-family:monospace}[hidden]{display:none!important}
</style></head><body>%(body)s<script>const S=%(state)s;%(script)s</script></body></html>"""

SIGN_IN = """<header><h1>%(signIn)s</h1></header><main><form id="signin">
<p><label>%(user)s <input id="user" name="user"></label></p><p><label>NIF <input id="nif" name="nif"></label></p>
<p><label>%(local)s <input id="local" name="local"></label></p><p><label>%(password)s <input id="password" type="password"></label></p>
<button class="main">%(enter)s</button><p id="status"></p></form></main>"""

SIGN_IN_SCRIPT = """document.getElementById('signin').addEventListener('submit',async e=>{e.preventDefault();const v=id=>document.getElementById(id).value;
const r=await fetch('api.php?action=login',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({csrf:S.csrf,user:v('user'),password:v('password'),nif:v('nif'),local:+v('local')})});
if(r.ok)location.reload();else document.getElementById('status').textContent='HTTP '+r.status;});"""

KIOSK = """<header><h1 id="tagline">%(tagline)s</h1><p id="question">%(question)s</p><p id="slogan">%(slogan)s</p></header><main>
<div id="products"></div><h2>%(order)s</h2><ul id="lines"></ul><p><b>%(total)s: <span id="total">0.00</span> €</b></p>
<div id="pay"><button class="main" id="card"%(hideCard)s>%(card)s</button><button id="counter"%(hideCounter)s>%(counter)s</button></div>
<p id="status"></p><div id="receipt-box" hidden><div id="local-receipt"></div><div id="ask" hidden><p>%(ask)s</p>
<button class="main" id="print">%(print)s</button><button id="noprint">%(noPrint)s</button></div><button id="next">%(next)s</button></div></main>"""

KIOSK_SCRIPT = r"""const $=id=>document.getElementById(id),money=c=>(c/100).toFixed(2),waiting={};let items=[],receipt=null,tries=0;
for(const id of ['tagline','question','slogan'])$(id).hidden=!$(id).textContent;
window.chrome.webview.addEventListener('message',e=>{const w=waiting[e.data.requestId];if(w){delete waiting[e.data.requestId];w(e.data);}});
function ask(kind,body){return new Promise(done=>{const requestId='r'+Date.now()+Math.random().toString(36).slice(2,10);waiting[requestId]=done;window.chrome.webview.postMessage(kind+':'+JSON.stringify(Object.assign({requestId},body)));});}
async function api(action,body){const r=await fetch('api.php?action='+action,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(Object.assign({csrf:S.csrf},body))});const d=await r.json();if(!r.ok)throw Error(d.error||('HTTP '+r.status));return d;}
function show(){$('lines').innerHTML='';let total=0;for(const id of items){const p=S.products.find(p=>p.id===id);total+=p.price;const li=document.createElement('li');li.textContent=p.name+' · '+money(p.price)+' €';$('lines').appendChild(li);}$('total').textContent=money(total);}
for(const p of S.products){const b=document.createElement('button');b.textContent=p.name+' · '+money(p.price)+' €';b.dataset.product=p.id;b.onclick=()=>{items.push(p.id);show();};$('products').appendChild(b);}
async function pay(kind){if(!items.length){$('status').textContent=S.texts.empty;return;}$('pay').hidden=true;
try{const order=await api('order',{items,kind});let key=order.documentKey;
if(kind==='card'){$('status').textContent=S.texts.terminal;const paid=await ask('terminalPayment',{device:S.device,ticket:order.ticket});if(paid.error)throw Error(paid.error);key=(await api('confirm',{sale:order.sale,attestation:paid.attestation})).documentKey;$('status').textContent=S.texts.paid+' · '+paid.attestation.authorization;}
else $('status').textContent=S.texts.atCounter;
receipt={sale:order.sale,kind,documentKey:key};tries=0;const r=$('local-receipt');r.innerHTML='<b>'+S.texts.receipt+'</b><table></table><p>'+S.texts.total+': '+money(order.amount)+' €</p><small>'+order.sale+'</small>';
for(const id of items){const p=S.products.find(p=>p.id===id),row=r.querySelector('table').insertRow();row.insertCell().textContent=p.name;row.insertCell().textContent=money(p.price);}
r.dataset.ready='1';$('receipt-box').hidden=false;if(S.printMode==='always')print();else $('ask').hidden=S.printMode!=='ask';}
catch(error){$('status').textContent=error.message;$('pay').hidden=false;}}
async function print(){$('ask').hidden=true;const result=await ask('printReceipt',Object.assign({retry:tries++>0},receipt));$('status').textContent=result.ok?S.texts.printed:result.error;if(!result.ok)$('ask').hidden=false;}
$('card').onclick=()=>pay('card');$('counter').onclick=()=>pay('counter');$('print').onclick=print;$('noprint').onclick=()=>{$('ask').hidden=true;};
$('next').onclick=()=>{items=[];receipt=null;show();$('receipt-box').hidden=true;$('ask').hidden=true;$('local-receipt').dataset.ready='';$('pay').hidden=false;$('status').textContent='';};"""


class CloudHandler(Handler):
    """The cloud kiosk service under /cloud/kiosko/: session, login, connector registration, orders and the page."""
    COOKIE = "cydevex_cloud"

    def routes(self):
        return {("GET", "/cloud/kiosko/"): self.page, ("GET", "/cloud/kiosko/api.php"): self.api, ("POST", "/cloud/kiosko/api.php"): self.api}

    def session(self):
        cookie = SimpleCookie(self.headers.get("Cookie") or "")
        key = cookie[self.COOKIE].value if self.COOKIE in cookie else ""
        with lock:
            if key not in sessions:
                key = secrets.token_hex(24)
                sessions[key] = {"csrf": secrets.token_hex(16), "identity": None, "new": True}
            return key, sessions[key]

    def send(self, key, session, status, data, content_type="application/json; charset=utf-8"):
        cookie = "%s=%s; Path=/cloud/kiosko/; HttpOnly; SameSite=Lax" % (self.COOKIE, key) if session.pop("new", False) else None
        self.answer(status, data, content_type, cookie)

    def api(self, query):
        key, session = self.session()
        action = query.get("action", [""])[0]
        body = self.body() if self.command == "POST" else {}
        try:
            if action != "session" and not hmac.compare_digest(str(body.get("csrf", "")), session["csrf"]):
                raise Refused(403, "invalid csrf")
            handler = getattr(self, "action_" + action.replace("-", "_"), None)
            if handler is None:
                raise Refused(404, "unknown action")
            data = handler(session, body)
        except Refused as error:
            return self.send(key, session, error.status, {"error": str(error)})
        self.send(key, session, 200, data)

    def action_session(self, session, body):
        signed = session["identity"] is not None
        return {"authenticated": signed, "csrf": session["csrf"], "identity": session["identity"], "canReconnect": signed}

    def action_login(self, session, body):
        account = DATA["cloud"]
        if body.get("user") != account["user"] or not hmac.compare_digest(str(body.get("password", "")), account["password"]) \
                or str(body.get("nif", "")).upper() != account["nif"] or body.get("local") != account["local"]:
            raise Refused(401, "invalid cloud user, password, nif or local")
        session.update(identity={"nif": account["nif"], "id_local": str(account["local"])}, csrf=secrets.token_hex(16), binding=None, device=None)
        return {"authenticated": True, "csrf": session["csrf"], "identity": session["identity"]}

    def action_connector_register(self, session, body):
        if session["identity"] is None or body.get("user") != DATA["cloud"]["user"] or body.get("password") != DATA["cloud"]["password"]:
            raise Refused(403, "sign in first")
        with lock:
            device = devices.get(body.get("id"))
        if not device or not hmac.compare_digest(str(body.get("connector", "")), device["connectorKey"]):
            raise Refused(403, "connector not registered at the TPV server")
        session.update(device=body["id"], card=bool(body.get("card")) and device["card"], mode=body.get("mode", ""), binding=secrets.token_hex(24))
        return {"browserBinding": session["binding"]}

    def action_order(self, session, body):
        if session["identity"] is None:
            raise Refused(403, "sign in first")
        kind = body.get("kind")
        if kind not in ("card", "counter") or kind == "card" and not session.get("card") or kind == "counter" and not session.get("counter"):
            raise Refused(403, "payment kind not allowed")
        prices = {product["id"]: product["price"] for product in DATA["products"]}
        items = body["items"]
        if not items or any(item not in prices for item in items):
            raise Refused(400, "invalid items")
        sale = str(uuid.uuid4())
        with lock:
            sales[sale] = {"amount": sum(prices[item] for item in items), "kind": kind, "paid": False, "device": session.get("device")}
        answer = {"sale": sale, "amount": sales[sale]["amount"], "ticket": {"sale": sale, "amount": sales[sale]["amount"]}}
        if kind == "counter":
            answer["documentKey"] = document_key(sale)
        return answer

    def action_confirm(self, session, body):
        attestation, sale = body["attestation"], sales.get(body.get("sale"))
        with lock:
            device = devices.get(session.get("device"))
        expected = device and signature(device["connectorKey"], attestation["device"], attestation["sale"], attestation["amount"], attestation["authorization"])
        if not sale or sale["kind"] != "card" or not expected or attestation["device"] != session["device"] or attestation["sale"] != body["sale"] \
                or attestation["amount"] != sale["amount"] or not hmac.compare_digest(expected, attestation["signature"]):
            raise Refused(403, "payment not attested")
        sale["paid"] = True
        return {"documentKey": document_key(body["sale"])}

    def page(self, query):
        key, session = self.session()
        lang = "en" if query.get("lang", [""])[0] == "en" else "es"
        texts = dict(PAGE_TEXTS[lang])
        binding_ok = session.get("binding") is None or hmac.compare_digest(self.headers.get("X-Kiosko-Binding") or "", session["binding"])
        if session["identity"] is None or not binding_ok:
            state = {"csrf": session["csrf"]}
            return self.send(key, session, 200, PAGE % {"lang": lang, "body": SIGN_IN % texts, "state": json.dumps(state), "script": SIGN_IN_SCRIPT}, "text/html; charset=utf-8")
        try:
            custom = json.loads(base64.b64decode(self.headers.get("X-Kiosko-Texts") or "e30=").decode("utf-8"))
        except ValueError:
            custom = {}
        session["counter"] = self.headers.get("X-Kiosko-Counter") == "1"
        print_mode = self.headers.get("X-Kiosko-Print-Mode") if self.headers.get("X-Kiosko-Print-Mode") in ("always", "ask", "never") else "ask"
        for name in ("tagline", "question", "slogan"):
            texts[name] = html.escape(str(custom.get(name + "_" + lang, "")))
        texts.update(hideCard="" if session.get("card") else " hidden", hideCounter="" if session["counter"] else " hidden")
        state = {"csrf": session["csrf"], "device": session.get("device"), "printMode": print_mode, "texts": PAGE_TEXTS[lang],
                 "products": [{"id": product["id"], "name": product[lang], "price": product["price"]} for product in DATA["products"]]}
        self.send(key, session, 200, PAGE % {"lang": lang, "body": KIOSK % texts, "state": json.dumps(state).replace("<", "\\u003c"), "script": KIOSK_SCRIPT}, "text/html; charset=utf-8")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--cloud-port", type=int, default=4480)
    arguments = parser.parse_args()
    servers = [ThreadingHTTPServer(("127.0.0.1", 4406), TpvHandler), ThreadingHTTPServer(("127.0.0.1", arguments.cloud_port), CloudHandler)]
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(os.path.join(HERE, "tpv-cert.pem"), os.path.join(HERE, "tpv-key.pem"))
    servers[0].socket = tls.wrap_socket(servers[0].socket, server_side=True)
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("TPV server on https://127.0.0.1:4406, cloud service on 127.0.0.1:%d" % arguments.cloud_port, flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
