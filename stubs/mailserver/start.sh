#!/usr/bin/env bash
# The mail server for runs and tests here: Debian's dovecot (packages dovecot-imapd and
# dovecot-pop3d), started on 127.0.0.1 with a config of its own. Any user name logs in with the
# one password, and each user gets an empty mailbox under DIR/mail. Run as root.
# Usage: start.sh DIR [IMAP_PORT] [POP3_PORT]   (MAIL_PASSWORD sets the password, default tixview)
# Stop: kill "$(cat DIR/run/master.pid)"
set -euo pipefail
dir=$(realpath -m "${1:?usage: start.sh DIR [IMAP_PORT] [POP3_PORT]}")
imap=${2:-1143}
pop3=${3:-1110}
mkdir -p "$dir/run" "$dir/state" "$dir/mail"
chmod 755 "$dir"
chown dovecot:dovecot "$dir/mail"

cat > "$dir/dovecot.conf" <<EOF
listen = 127.0.0.1
protocols = imap pop3
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
default_internal_user = dovecot
default_login_user = dovenull
first_valid_uid = 1
passdb {
  driver = static
  args = password=${MAIL_PASSWORD:-tixview}
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$dir/mail/%u
}
mail_location = maildir:$dir/mail/%u
service imap-login {
  inet_listener imap {
    port = $imap
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = $pop3
  }
  inet_listener pop3s {
    port = 0
  }
}
EOF

dovecot -c "$dir/dovecot.conf"
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$imap") 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$pop3") 2>/dev/null && break
  sleep 0.1
done
echo "dovecot: IMAP on 127.0.0.1:$imap, POP3 on 127.0.0.1:$pop3, mail in $dir/mail"
