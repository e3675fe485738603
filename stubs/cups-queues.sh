#!/bin/sh
# Stand-in for the Windows print queues that ZaltaTia prints to: starts CUPS when it isn't running and adds
#   ZaltaTia-A4   A4 on cups-pdf; its PDFs land in /var/spool/cups-pdf/zaltatia
#   ZaltaTia-Raw  a raw queue on socket://127.0.0.1:9101, whose bytes a listener there receives
#   ZaltaTia-USB  a raw queue with a usb:// device (no such device here: its jobs wait in CUPS)
set -e
if ! lpstat -r 2>/dev/null | grep -q "scheduler is running"; then
    cupsd
    for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "scheduler is running" && break; sleep 0.2; done
fi
if ! grep -q "^Out /var/spool/cups-pdf/zaltatia" /etc/cups/cups-pdf.conf; then
    echo "Out /var/spool/cups-pdf/zaltatia" >> /etc/cups/cups-pdf.conf
fi
mkdir -p /var/spool/cups-pdf/zaltatia
lpadmin -p ZaltaTia-A4 -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -o PageSize=A4 2>/dev/null
lpadmin -p ZaltaTia-Raw -E -v socket://127.0.0.1:9101
lpadmin -p ZaltaTia-USB -E -v usb://ZaltaTia/Receipt
