#!/usr/bin/env bash
# Stand-in for the S3 service: starts moto's server mode on 127.0.0.1, creates one bucket, runs the
# command it is given with S3_SERVICE_URL and S3_BUCKET set, stops the server and exits with the
# command's exit code. Settings: S3_STUB_PORT (default 5055), S3_BUCKET (default test-bucket).
# Usage: bash stubs/s3.sh COMMAND [ARGS...]
set -u
port=${S3_STUB_PORT:-5055}
export S3_SERVICE_URL="http://127.0.0.1:$port"
export S3_BUCKET=${S3_BUCKET:-test-bucket}

moto_server -H 127.0.0.1 -p "$port" >/dev/null 2>&1 &
server=$!
for _ in $(seq 100); do
  curl -s -o /dev/null "$S3_SERVICE_URL/" && break
  sleep 0.2
done
curl -sf -o /dev/null -X PUT "$S3_SERVICE_URL/$S3_BUCKET" || { echo "s3.sh: the S3 stand-in did not start" >&2; kill "$server"; exit 1; }

"$@"
status=$?
kill "$server"
wait "$server" 2>/dev/null
exit $status
