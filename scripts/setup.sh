# Sourced by test.sh and start.sh: installs what is missing (PostgreSQL, FFmpeg), starts PostgreSQL
# with the role and databases the worker and the tests use, and puts the OpenSSL 3.5 stand-in on
# LD_LIBRARY_PATH.
need=""
command -v ffmpeg >/dev/null 2>&1 || need="$need ffmpeg"
command -v pg_ctlcluster >/dev/null 2>&1 || need="$need postgresql"
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
cluster=$(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}')
[ -n "$cluster" ] || { pg_createcluster 15 main >/dev/null; cluster="15 main"; }
pg_ctlcluster $cluster status >/dev/null 2>&1 || pg_ctlcluster $cluster start
psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAc "$1"; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname='security'")" = 1 ] \
  || psql_admin "CREATE ROLE security LOGIN PASSWORD 'security' CREATEDB" >/dev/null
# The tests drop their databases WITH (FORCE), which must also end an autovacuum worker found there.
[ "$(psql_admin "SELECT pg_has_role('security', 'pg_signal_backend', 'MEMBER')")" = t ] \
  || psql_admin "GRANT pg_signal_backend TO security" >/dev/null
for db in security_worker security_recorder; do
  [ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname='$db'")" = 1 ] \
    || psql_admin "CREATE DATABASE $db OWNER security" >/dev/null
done
ossl=$(stubs/openssl35/prepare)
export LD_LIBRARY_PATH="$ossl${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
