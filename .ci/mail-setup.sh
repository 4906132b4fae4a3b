#!/usr/bin/env bash
# Sets up Debian's real mail servers on 127.0.0.1 for Communications (postfix: SMTP on 25; dovecot: IMAP 143/993,
# POP3 110/995), a trusted self-signed certificate for localhost, and a mailbox user comms / comms-secret.
# Needs root. Safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
printf 'postfix postfix/main_mailer_type select Local only\npostfix postfix/mailname string localhost\n' | debconf-set-selections
apt-get install -y -qq postfix dovecot-imapd dovecot-pop3d openssl ca-certificates >/dev/null
mkdir -p /etc/ssl/ixrito-mail
[ -f /etc/ssl/ixrito-mail/localhost.crt ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout /etc/ssl/ixrito-mail/localhost.key -out /etc/ssl/ixrito-mail/localhost.crt 2>/dev/null
chmod 600 /etc/ssl/ixrito-mail/localhost.key
# The code sets no certificate callback, so a TLS server needs a certificate the machine trusts.
cp /etc/ssl/ixrito-mail/localhost.crt /usr/local/share/ca-certificates/ixrito-mail-localhost.crt && update-ca-certificates >/dev/null
id comms >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin comms; echo 'comms:comms-secret' | chpasswd
postconf -e 'inet_interfaces = loopback-only' 'inet_protocols = ipv4' 'mydestination = localhost, localhost.localdomain' \
  'myhostname = localhost' 'home_mailbox = Maildir/' 'recipient_delimiter = +' 'mynetworks = 127.0.0.0/8' \
  'smtpd_tls_cert_file = /etc/ssl/ixrito-mail/localhost.crt' 'smtpd_tls_key_file = /etc/ssl/ixrito-mail/localhost.key' \
  'smtpd_tls_security_level = may' 'maillog_file = /var/log/postfix.log' 'enable_original_recipient = yes'
# The code logs in with the mailbox's e-mail address; dovecot takes its local part.
printf 'listen = 127.0.0.1\nprotocols = imap pop3\nmail_location = maildir:~/Maildir\nauth_username_format = %%Ln\nnamespace inbox {\n  separator = /\n}\nssl_cert = </etc/ssl/ixrito-mail/localhost.crt\nssl_key = </etc/ssl/ixrito-mail/localhost.key\nlog_path = /var/log/dovecot.log\n' > /etc/dovecot/local.conf
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else postfix start >/dev/null 2>&1; fi
if doveadm service status >/dev/null 2>&1; then doveadm reload; else dovecot; fi
sleep 1; doveadm mailbox create -u comms INBOX/Handled 2>/dev/null || true
