-- STAND-IN, not the real thing. The licence bot's database (TM_BOT_DB) belongs to
-- another program, the Telegram bot that sells keys; the server only reads it.
-- This creates an empty copy of the one table the server reads
-- (src/Selrelia.Server/App.Keys.cs, ActivateBotKey), so every bot key
-- is answered "bad_key" (no such key). Only a test's own rows may hold a key.
--   sqlite3 bot.db < stubs/bot-db.sql
CREATE TABLE IF NOT EXISTS licenses(
    "key"   TEXT PRIMARY KEY,          -- TGR1-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX (base32)
    plan    TEXT,                      -- tariff, e.g. author
    expires REAL NOT NULL,             -- end of subscription, unix seconds (UTC)
    revoked INTEGER NOT NULL DEFAULT 0,-- 1 = revoked by the owner
    product TEXT NOT NULL              -- the server accepts only 'testograf'
);
