#!/usr/bin/env bash
# The printer's stand-in for PlieUserReport's report tests: starts CUPS (as root) and makes a cups-pdf queue
# "PDF" the default printer. cups-pdf writes each job as a PDF to $HOME/PDF (/etc/cups/cups-pdf.conf
# "Out"). Needs Debian's cups, printer-driver-cups-pdf and, for Mono's printing, libgdiplus.
set -eu
running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
if ! running; then
	cupsd
	for _ in $(seq 50); do running && break; sleep 0.2; done
fi
lpstat -v PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -E 2>/dev/null
lpadmin -d PDF
lpstat -d
