# Starts the stand-ins that ExcelToDatabase needs here: Debian's MIT Kerberos KDC in a throwaway
# realm (in place of the domain, for integrated security) and stubs/SqlServer (in place of
# SQL Server) on port 1433, keeping database <name> in DATA_FOLDER/<name>.db.
# Source it from bash:   . stubs/standins.sh DATA_FOLDER
# It exports KRB5_CONFIG, KRB5CCNAME and EXCELTODB_DATA; standins_stop ends both servers.
EXCELTODB_DATA=$(realpath -m "${1:?usage: . stubs/standins.sh DATA_FOLDER}")
export EXCELTODB_DATA
mkdir -p "$EXCELTODB_DATA"
standins_missing=$(for p in krb5-kdc krb5-admin-server krb5-user sqlite3; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$standins_missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $standins_missing >/dev/null || return 1
fi

STANDINS_DIR=$(mktemp -d)
standins_realm=EXCELTODB.TEST
cat > "$STANDINS_DIR/krb5.conf" <<EOF
[libdefaults]
 default_realm = $standins_realm
 dns_lookup_kdc = false
 dns_lookup_realm = false
 rdns = false
 dns_canonicalize_hostname = false
[realms]
 $standins_realm = {
  kdc = localhost:60088
 }
[domain_realm]
 localhost = $standins_realm
EOF
cat > "$STANDINS_DIR/kdc.conf" <<EOF
[kdcdefaults]
 kdc_ports = 60088
 kdc_tcp_ports = 60088
[realms]
 $standins_realm = {
  database_name = $STANDINS_DIR/principal
  key_stash_file = $STANDINS_DIR/stash
 }
[logging]
 kdc = FILE:$STANDINS_DIR/kdc.log
EOF
export KRB5_CONFIG=$STANDINS_DIR/krb5.conf KRB5_KDC_PROFILE=$STANDINS_DIR/kdc.conf KRB5CCNAME=FILE:$STANDINS_DIR/ccache
kdb5_util create -s -r $standins_realm -P "$(head -c 24 /dev/urandom | base64)" >/dev/null &&
kadmin.local -q "addprinc -randkey $(id -un)" >/dev/null 2>&1 &&
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost" >/dev/null 2>&1 &&
kadmin.local -q "ktadd -k $STANDINS_DIR/user.keytab $(id -un)" >/dev/null 2>&1 &&
krb5kdc -P "$STANDINS_DIR/kdc.pid" &&
kinit -k -t "$STANDINS_DIR/user.keytab" "$(id -un)" || return 1

standins_here=$(dirname "${BASH_SOURCE[0]}")
dotnet build "$standins_here/SqlServer" -o "$STANDINS_DIR/sqlserver" >/dev/null || return 1
dotnet "$STANDINS_DIR/sqlserver/SqlServer.dll" "$EXCELTODB_DATA" > "$STANDINS_DIR/sqlserver.log" 2>&1 &
STANDINS_SQLSERVER=$!
until grep -q Listening "$STANDINS_DIR/sqlserver.log"; do
  kill -0 $STANDINS_SQLSERVER 2>/dev/null || { cat "$STANDINS_DIR/sqlserver.log"; return 1; }
  sleep 0.2
done

standins_stop() {
  kill $STANDINS_SQLSERVER "$(cat "$STANDINS_DIR/kdc.pid")" 2>/dev/null
  rm -rf "$STANDINS_DIR"
}
