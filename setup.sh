#!/usr/bin/env bash
# Installs on a new Debian machine what building, testing and running need, and starts CUPS with
# a cups-pdf printer as the default one (Mono's printing needs an installed printer).
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v mono >/dev/null || ! command -v isql-fb >/dev/null || ! command -v cupsd >/dev/null \
	|| ! command -v xvfb-run >/dev/null || ! dpkg -s printer-driver-cups-pdf fonts-ipafont-gothic >/dev/null 2>&1; then
	apt-get update
	apt-get install -y --no-install-recommends mono-complete xvfb xauth \
		firebird3.0-server-core firebird3.0-utils libfbclient2 cups printer-driver-cups-pdf fonts-ipafont-gothic
fi

# Mono turns null references into SIGSEGV; the embedded engine would reset that signal's handler to
# the default one, and the process would die on the next null reference.
sed -i 's/^#\?BugcheckAbort = .*/BugcheckAbort = 1/' /etc/firebird/3.0/firebird.conf

# CUPS with the cups-pdf printer as the default printer: the printer's stand-in.
running() { lpstat -r 2>/dev/null | grep -q "is running"; }
running || /usr/sbin/cupsd
for i in $(seq 1 100); do running && break; sleep 0.2; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF

# The sample database of the host stand-in, made anew beside its pictures.
cd "$(dirname "$0")/stubs/sample"
rm -f sample.fdb
isql-fb -q -i sample.sql
