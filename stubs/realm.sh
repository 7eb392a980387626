#!/bin/sh
# Stands in for the Windows domain: a throwaway MIT Kerberos realm AUTHX.TEST whose KDC listens on
# 127.0.0.1:1088, made afresh in $KRB (the start command sets it and KRB5_CONFIG). Principals with a
# ticket cache each for daemon and nobody (www-data is left without one), and the SQL service's
# principal MSSQLSvc/localhost:1433 in $KRB/sql.keytab.
set -e
pkill -x krb5kdc || true
rm -rf "$KRB" && mkdir -p "$KRB"
cat > "$KRB5_CONFIG" <<END
[libdefaults]
  default_realm = AUTHX.TEST
  default_ccache_name = FILE:/tmp/krb5cc_%{euid}
  dns_canonicalize_hostname = false
  rdns = false
[realms]
  AUTHX.TEST = {
    kdc = 127.0.0.1:1088
    kdc_listen = 127.0.0.1:1088
    kdc_tcp_listen = 127.0.0.1:1088
    database_name = $KRB/principal
    key_stash_file = $KRB/stash
  }
END
export KRB5_KDC_PROFILE="$KRB5_CONFIG"
kdb5_util create -s -r AUTHX.TEST -P "$(head -c 12 /dev/urandom | base64)" > /dev/null
krb5kdc
printf 'addprinc -randkey MSSQLSvc/localhost:1433\nktadd -k %s MSSQLSvc/localhost:1433\n' "$KRB/sql.keytab" | kadmin.local > /dev/null 2>&1
for account in daemon nobody; do
      printf 'addprinc -randkey %s\nktadd -k %s %s\n' $account "$KRB/$account.keytab" $account | kadmin.local > /dev/null 2>&1
      cache=/tmp/krb5cc_$(id -u $account)
      kinit -k -t "$KRB/$account.keytab" -c "$cache" $account
      chown $account "$cache"
done
