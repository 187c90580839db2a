CREATE TABLE IF NOT EXISTS "{schema}".outbox_messages (
    id UUID PRIMARY KEY,
    subject TEXT NOT NULL,
    payload BYTEA NOT NULL,
    headers JSONB NOT NULL,
    status INT NOT NULL DEFAULT 0,
    retry_count INT NOT NULL DEFAULT 0,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    locked_until TIMESTAMPTZ,
    lock_token UUID,
    processed_at TIMESTAMPTZ
);

CREATE INDEX IF NOT EXISTS ix_outbox_messages_pending ON "{schema}".outbox_messages (created_at) WHERE status = 0;
