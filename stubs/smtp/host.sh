# SMTP host stand-in (sourced by stubs/services.sh): starts stubs/smtp/smtp_sink.py on 127.0.0.1 when its
# port isn't answering; it keeps each message as a .eml file in a folder named by its port, like PostgreSQL's data.
SMTP_PORT="${WSM_SMTP_PORT:-55525}"
export WSM_SMTP_PORT="$SMTP_PORT" WSM_SMTP_DIR="/tmp/wsm-mail-$SMTP_PORT" WSM_SMTP_USER="${WSM_SMTP_USER:-wsm-mailer}" WSM_SMTP_PASSWORD="${WSM_SMTP_PASSWORD:-sink-password}"
if ! (exec 3<>/dev/tcp/127.0.0.1/$SMTP_PORT) 2>/dev/null; then
  nohup python3 "$ROOT/stubs/smtp/smtp_sink.py" "$SMTP_PORT" "$WSM_SMTP_DIR" "$WSM_SMTP_USER" "$WSM_SMTP_PASSWORD" >"$RUN/smtp.log" 2>&1 &
  for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/$SMTP_PORT) 2>/dev/null && break; sleep 0.2; done
fi
