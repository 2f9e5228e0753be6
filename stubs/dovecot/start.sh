#!/bin/bash
# Starts Dovecot, the local IMAP server standing in for the mail provider, on 127.0.0.1:10143 from dovecot.conf,
# with the user sync@example.com (password mailpass), and stores a sample mail dated now in Sent and in INBOX.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
run=/tmp/pelrarel-dovecot
[ -f $run/dovecot.conf ] && doveadm -c $run/dovecot.conf stop 2>/dev/null || true
rm -rf $run
mkdir -p $run/home
sed "s#RUN#$run#g" "$here/dovecot.conf" > $run/dovecot.conf
echo 'sync@example.com:{PLAIN}mailpass' > $run/passwd
chmod 644 $run/passwd
chown nobody:nogroup $run/home
dovecot -c $run/dovecot.conf < /dev/null > /dev/null 2>&1

sample() { # folder, from, to, subject
  printf 'Date: %s\r\nFrom: %s\r\nTo: %s\r\nSubject: %s\r\nMIME-Version: 1.0\r\nContent-Type: multipart/alternative; boundary="b"\r\n\r\n--b\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n%s body\r\n--b\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>%s body</p>\r\n--b--\r\n' \
    "$(date -R)" "$2" "$3" "$4" "$4" "$4" | doveadm -c $run/dovecot.conf save -u sync@example.com -m "$1"
}
sample Sent 'Sync User <sync@example.com>' 'alice@example.com, Bob <BOB.WORK@example.com>' 'Sample outgoing mail'
sample INBOX 'Carol <carol@example.com>' 'sync@example.com' 'Sample incoming mail'
echo "Dovecot runs on 127.0.0.1:10143 ($run)"
