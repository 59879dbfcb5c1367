#!/usr/bin/env bash
# Stand-in for Windows sign-in: a throw-away Kerberos realm on this machine, from Debian's krb5-kdc,
# krb5-admin-server and krb5-user. It sets the realm up in a folder of its own, with a principal for
# the current user and the service principals of the SQL Server stand-in at the ports that the README
# and the tests use (SqlClient asks for MSSQLSvc/localhost when /s names no port), starts krb5kdc on
# loopback, kinit's the user, runs the command given to it in that environment, and stops the KDC
# when the command ends.
# Usage: stubs/kerberos.sh <command> [arguments...]
set -eu
services="MSSQLSvc/localhost MSSQLSvc/localhost:1433 MSSQLSvc/localhost:14330"   # the README's, the tests'
kdc_port=17088
realm=SQLEXPORT.TEST
dir=$(mktemp -d)
export KRB5_CONFIG=$dir/krb5.conf KRB5_KDC_PROFILE=$dir/kdc.conf KRB5CCNAME=FILE:$dir/ccache
cat > "$KRB5_CONFIG" <<EOF
[libdefaults]
    default_realm = $realm
    dns_lookup_kdc = false
    dns_canonicalize_hostname = false
    rdns = false
[realms]
    $realm = {
        kdc = 127.0.0.1:$kdc_port
    }
[domain_realm]
    localhost = $realm
EOF
cat > "$KRB5_KDC_PROFILE" <<EOF
[kdcdefaults]
    kdc_ports = $kdc_port
    kdc_tcp_ports = $kdc_port
[realms]
    $realm = {
        database_name = $dir/principal
        key_stash_file = $dir/stash
        acl_file = $dir/kadm5.acl
    }
EOF
kdb5_util create -s -r "$realm" -P "$(head -c 24 /dev/urandom | base64)" > /dev/null
user=$(id -un)
kadmin.local -q "addprinc -randkey $user" > /dev/null 2>&1
for service in $services; do
    kadmin.local -q "addprinc -randkey $service" > /dev/null 2>&1
done
kadmin.local -q "ktadd -k $dir/user.keytab $user" > /dev/null 2>&1
krb5kdc -n &
kdc=$!
trap 'kill $kdc; rm -rf "$dir"' EXIT
for try in $(seq 50); do
    kinit -k -t "$dir/user.keytab" "$user" 2> /dev/null && break
    sleep 0.2
done
klist -s
"$@"
