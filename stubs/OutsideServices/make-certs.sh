#!/usr/bin/env bash
# Stand-in for the maker's outside services (see server.py): makes a throwaway CA and a server
# certificate for both hosts in the folder given (ca.pem, server.pem, server.key). Commit none of them.
set -euo pipefail
dir=${1:?usage: make-certs.sh FOLDER}
mkdir -p "$dir"
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=ObdeDex stand-in CA" \
    -keyout ca.key -out ca.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=licensing.example" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:updates.licensing.example,DNS:api.licensing.example\n' > san.ext
openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 \
    -extfile san.ext -out server.pem 2>/dev/null
echo "$dir/ca.pem"
