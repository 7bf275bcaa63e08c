# Sourced by start.sh and test.sh: starts what is not running yet, the CUPS queue "Kiosko" (cups-pdf) and the
# TPV server and cloud service stand-ins (log in stubs/servers.log), and ends what it started on exit.
# The TPV server's certificate is made once, for 127.0.0.1 under a name of its own (so Mono's store never takes it for
# an older one), and added to the system's trusted certificates, which Mono's store follows.
pids=()
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
up 631 || { cupsd -f >/dev/null 2>&1 & pids+=($!); for _ in 1 2 3 4 5 6 7 8 9 10; do sleep 1; up 631 && break; done; }
lpstat -p Kiosko >/dev/null 2>&1 || lpadmin -p Kiosko -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
[ -f stubs/tpv-cert.pem ] || { openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Kiosko TPV stand-in $(date +%s)" -addext subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost -keyout stubs/tpv-key.pem -out stubs/tpv-cert.pem 2>/dev/null &&
  cp stubs/tpv-cert.pem /usr/local/share/ca-certificates/kiosko-tpv.crt && update-ca-certificates >/dev/null 2>&1; }
if ! up 4406; then python3 stubs/servers.py --cloud-port 4480 >stubs/servers.log 2>&1 & pids+=($!); sleep 1; fi
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
