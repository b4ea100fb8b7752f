# Active Directory stand-in: Debian's OpenLDAP server (package slapd) on 127.0.0.1:389 (the
# port .NET's LdapConnection always dials here), loaded at each start from directory.ldif.
# Sourced by stubs/services.sh; exports where the directory is and the portal's service account.
LDAP_PORT="${WSM_LDAP_PORT:-389}"
if ! (exec 3<>/dev/tcp/127.0.0.1/$LDAP_PORT) 2>/dev/null; then
  rm -rf "$RUN/ldap" && mkdir -p "$RUN/ldap/db"
  sed -e "s|@LDAP@|$ROOT/stubs/ldap|" -e "s|@DATA@|$RUN/ldap|" "$ROOT/stubs/ldap/slapd.conf" >"$RUN/ldap/slapd.conf"
  slapadd -q -f "$RUN/ldap/slapd.conf" -l "$ROOT/stubs/ldap/directory.ldif"
  nohup slapd -d 256 -h "ldap://127.0.0.1:$LDAP_PORT/" -f "$RUN/ldap/slapd.conf" >"$RUN/ldap.log" 2>&1 &
  for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/$LDAP_PORT) 2>/dev/null && break; sleep 0.2; done
fi
export WSM_LDAP_SERVER=localhost WSM_LDAP_BASE="DC=localhost"
export WSM_LDAP_BIND_DN="CN=svc-wsm,OU=Users,DC=localhost" WSM_LDAP_PASSWORD='Svc-Passw0rd!'
