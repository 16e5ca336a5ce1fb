#!/usr/bin/env bash
# Stand-in for a real reader: installs Debian's pcscd with the vsmartcard-vpcd driver (two virtual
# readers waiting for a tag on 127.0.0.1:35963 and :35964) and starts pcscd where none runs.
set -e
if ! command -v pcscd >/dev/null || [ ! -e /etc/reader.conf.d/vpcd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y pcscd vsmartcard-vpcd
fi
if ! pidof pcscd >/dev/null; then
    # After an unclean end the first start only removes the stale /run/pcscd files and exits 1.
    pcscd || pcscd
    sleep 1
fi
