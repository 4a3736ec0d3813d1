# Makes a throwaway Kerberos realm on loopback, so that SqlClient's Integrated Security gets a
# ticket for the SQL Server stand-in. Every file lies in a temporary folder. Source it:
#   . stubs/krb5-realm.sh [SQL_PORT] [KDC_PORT]
# It exports KRB5_CONFIG, KRB5_KDC_PROFILE, KRB5CCNAME and SQL_STANDIN_PORT, starts krb5kdc and
# runs kinit for the current user.
SQL_STANDIN_PORT=${1:-14330}
KRB5_KDC_PORT=${2:-18888}
KRB5_DIR=$(mktemp -d)
KRB5_REALM=STANDIN.TEST
export SQL_STANDIN_PORT KRB5_CONFIG=$KRB5_DIR/krb5.conf KRB5_KDC_PROFILE=$KRB5_DIR/kdc.conf KRB5CCNAME=FILE:$KRB5_DIR/ccache
cat > "$KRB5_CONFIG" <<CONF
[libdefaults]
  default_realm = $KRB5_REALM
  dns_lookup_kdc = false
  dns_lookup_realm = false
  rdns = false
[realms]
  $KRB5_REALM = {
    kdc = 127.0.0.1:$KRB5_KDC_PORT
  }
CONF
cat > "$KRB5_KDC_PROFILE" <<CONF
[kdcdefaults]
  kdc_listen = 127.0.0.1:$KRB5_KDC_PORT
  kdc_tcp_listen = 127.0.0.1:$KRB5_KDC_PORT
[realms]
  $KRB5_REALM = {
    database_name = $KRB5_DIR/principal
    key_stash_file = $KRB5_DIR/stash
  }
CONF
kdb5_util create -s -P "$(head -c 24 /dev/urandom | base64)" -r $KRB5_REALM > /dev/null &&
kadmin.local -q "addprinc -randkey $(id -un)" > /dev/null 2>&1 &&
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$SQL_STANDIN_PORT" > /dev/null 2>&1 &&
kadmin.local -q "ktadd -k $KRB5_DIR/user.keytab $(id -un)" > /dev/null &&
krb5kdc -P "$KRB5_DIR/kdc.pid" &&
kinit -k -t "$KRB5_DIR/user.keytab" "$(id -un)"
