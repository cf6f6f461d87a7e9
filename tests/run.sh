#!/usr/bin/env bash
# Builds the client and the server replacement, then runs every check; the last line is "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
root=$PWD
exe=$root/src/bin/Release/net48/AlnoRio.Inventario.exe
work=$root/tmp/tests
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; return 1; fi; }
json() { python3 -c "import json, sys; d = json.load(open(sys.argv[1], encoding='utf-8-sig')); sys.exit(0 if ($2) else 1)" "$1"; }

dotnet build src -c Release -nologo -v q && dotnet build stubs/Servidor -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
rm -rf "$work" entregas/cliente-1.1.0/qa/resultado.json
mkdir -p "$work/servidor/var"

# The wizard and its rules, as the program checks itself.
xvfb-run -a mono "$exe" --self-test > "$work/self-test.log" 2>&1
check "--self-test passes all its checks" '[ $? -eq 0 ] && json entregas/cliente-1.1.0/qa/resultado.json "d[\"passed\"] is True"' || cat "$work/self-test.log"

mono "$exe" --desconocido
check "an unknown argument exits with 2" '[ $? -eq 2 ]'

# WMI through the stand-in, from the test's own machine file.
WMI_STANDIN=$root/tests/maquina-prueba.json mono "$exe" --collect > "$work/collect.json" 2> "$work/collect.log"
check "--collect reads manufacturer, model, memory modules and serial" '[ $? -eq 0 ] && json "$work/collect.json" "d[\"manufacturer\"][\"value\"] == \"Fabricante de Prueba\" and d[\"model\"][\"value\"] == \"Modelo de Prueba 3\" and d[\"ram_bytes\"][\"value\"] == 6442450944 and d[\"serial_number\"][\"value\"] == \"PRUEBA-PRODUCTO-77\""'

WMI_STANDIN=$root/tests/maquina-prueba.json mono "$exe" --diagnose-serial > "$work/diagnose.json" 2> "$work/diagnose.log"
check "--diagnose-serial passes over a placeholder BIOS serial" '[ $? -eq 0 ] && json "$work/diagnose.json" "d[\"serial_number\"][\"source\"] == \"computer_system_product\" and d[\"serial_number\"][\"value\"] == \"PRUEBA-PRODUCTO-77\" and [a[\"method\"] for a in d[\"attempts\"]][:3] == [\"WMI\"] * 3 and d[\"attempts\"][0][\"reason\"] == \"generic_value\""'

# --test-server against the server replacement on a free loopback port.
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/Servidor/bin/Release/net10.0/Servidor.dll "$port" 2026-2027 > "$work/servidor.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do grep -q Servidor "$work/servidor.log" && break; sleep 0.2; done
python3 - "$work/piloto.json" <<'PY'
import json, secrets, sys, uuid
items = []
for n in range(1, 4):
    items.append({"key": str(uuid.uuid4()), "payload": {
        "schema_version": 1, "installation_id": str(uuid.uuid4()), "sequence": 1, "client_version": "1.1.0",
        "sent_at": "2026-09-01T09:00:00Z", "weekly_tracking_enabled": False, "installation_secret": secrets.token_hex(32),
        "person": {"email": f"piloto.inventario{n}@school.example", "given_names": "Piloto", "surnames": f"Prueba {n}",
                   "position_description": "Docente", "academic_year": "2026-2027"},
        "device": {"ownership": "colegio"},
        "inventory": {"serial_number": {"status": "collected", "source": "bios", "value": f"PILOTO-SERVIDOR-{n}.INVALID"}}}})
json.dump(items, open(sys.argv[1], "w"))
PY
csharp -r:System.Security -e "System.IO.File.WriteAllBytes(\"$work/servidor/var/tres-dispositivos-piloto.dpapi\", System.Security.Cryptography.ProtectedData.Protect(System.IO.File.ReadAllBytes(\"$work/piloto.json\"), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));"
receipts=$work/entregas/cliente-1.0.0/qa/recibos-exe-servidor.json
(cd "$work" && ALNORIO_SERVIDOR=http://127.0.0.1:$port mono "$exe" --test-server)
check "--test-server registers the three pilot devices" '[ $? -eq 0 ] && python3 -c "import json, sys; r = json.load(open(sys.argv[1])); p = json.load(open(sys.argv[2])); sys.exit(0 if [x[\"installation_id\"] for x in r] == [x[\"payload\"][\"installation_id\"] for x in p] and all(x[\"device_id\"] for x in r) else 1)" "$receipts" "$work/piloto.json"'
cp "$receipts" "$work/primeros-recibos.json" 2>/dev/null
(cd "$work" && ALNORIO_SERVIDOR=http://127.0.0.1:$port mono "$exe" --test-server)
check "--test-server again gets the same receipts" '[ $? -eq 0 ] && cmp -s "$receipts" "$work/primeros-recibos.json"'
kill "$server"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
