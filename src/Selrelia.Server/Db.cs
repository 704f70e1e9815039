/*
 * Opens one SQLite database file under a data directory and hands out connections that are already
 * configured. The static constructor registers the DateTime handler and underscore name matching
 * with Dapper once per process, before any Db instance runs a query. The Db constructor creates
 * the directory and applies the idempotent schema. It then adds two later columns and copies
 * single-machine key bindings into activation_devices. Callers use Open for plain reads, Tx for
 * writes inside an immediate transaction, and Backup for a live copy.
 */
namespace Selrelia.Server;

using Dapper;

/// <summary>The single DateTime representation in SQLite: ISO-8601 UTC.</summary>
public sealed class UtcDateTimeHandler : Dapper.SqlMapper.TypeHandler<DateTime>
{
    /// <summary>
    /// The value is converted to UTC before it is formatted with the round-trip "O" pattern, so a
    /// Local value and a Utc value for the same instant are stored as identical text ending in Z.
    /// </summary>
    public override void SetValue(System.Data.IDbDataParameter p, DateTime v)
        => p.Value = v.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A value that comes back as DateTime is only re-tagged as Utc and is not shifted. A string is
    /// read as UTC when it has no offset and is normalized to UTC when it has one, so a successful
    /// parse always yields Kind Utc.
    /// </summary>
    public override DateTime Parse(object v)
        => v is DateTime d ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
           : DateTime.Parse((string)v, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
}

public class Db
{
    /// <summary>
    /// The connection string is built once in the constructor and reused by every Open, so all
    /// connections share the same file, mode, cache and pooling settings.
    /// </summary>
    private readonly string _cs;
    public string Path { get; }

    /// <summary>
    /// Runs once per process before the first Db is created, so the handler and the name mapping
    /// apply to every Dapper query in the process, not only to those made through this class.
    /// </summary>
    static Db()
    {
        Dapper.SqlMapper.AddTypeHandler(new UtcDateTimeHandler());
        // Lets Dapper map snake_case columns such as created_at onto properties such as CreatedAt.
        Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;
    }

    public Db(string dataDir)
    {
        // CreateDirectory does nothing when the folder already exists, so a restart on an existing
        // data directory succeeds.
        Directory.CreateDirectory(dataDir);
        Path = System.IO.Path.Combine(dataDir, "testograf.db");
        // ReadWriteCreate creates the file on first run. Pooling lets the short-lived connections
        // from Open reuse underlying handles.
        _cs = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = Path,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Shared,
            Pooling = true,
        }.ToString();
        using var c = Open();
        // Every statement in Schema uses IF NOT EXISTS, so running it against an existing database
        // leaves current tables, indexes and rows untouched.
        c.Execute(Schema);
        // These two columns are missing from the CREATE statement for activation_keys, so they are
        // added here. On a database that already has them, SQLite raises a duplicate-column error,
        // which the empty catch swallows, so this step can run again on every start.
        foreach (var ddl in new[] { "max_devices INTEGER DEFAULT 1", "expires_at TEXT" })
            try { c.Execute("ALTER TABLE activation_keys ADD COLUMN " + ddl); } catch (Microsoft.Data.Sqlite.SqliteException) { }
        // Each key with a machine_id gets a row in activation_devices, with first_at and last_at
        // both set to used_at. The (key_id, device) primary key combined with OR IGNORE stops
        // reruns from duplicating or overwriting rows that already exist.
        c.Execute("INSERT OR IGNORE INTO activation_devices(key_id,device,first_at,last_at) SELECT id,machine_id,used_at,used_at FROM activation_keys WHERE machine_id IS NOT NULL");
        // OR IGNORE keeps any existing schema value, so '1' is written only when the row is
        // missing.
        c.Execute("INSERT OR IGNORE INTO meta(key,value) VALUES('schema','1')");
    }

    public Microsoft.Data.Sqlite.SqliteConnection Open()
    {
        var c = new Microsoft.Data.Sqlite.SqliteConnection(_cs);
        c.Open();
        // WAL lets readers continue while one writer holds the lock. busy_timeout makes a blocked
        // statement wait up to 8000 ms instead of failing at once.
        c.Execute("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=8000; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON;");
        return c;
    }

    /// <summary>Any successful write is stamped in ONE transaction together with its audit.</summary>
    public T Tx<T>(Func<Microsoft.Data.Sqlite.SqliteConnection, Microsoft.Data.Sqlite.SqliteTransaction, T> f)
    {
        // f must pass t to every command it issues. Its result reaches the caller only after
        // Commit succeeds.
        using var c = Open();
        using var t = c.BeginTransaction(deferred: false); // BEGIN IMMEDIATE — write lock right away
        try
        {
            var r = f(c, t);
            t.Commit();
            return r;
        }
        catch (ApiException ex) when (ex.CommitFirst)
        {            // the failure attempt is saved (for example, too many bad answers)
            // An ApiException flagged CommitFirst still commits the writes f made before it threw,
            // then rethrows so the caller sees the error anyway.
            t.Commit();
            throw;
        }
        catch
        {
            // Any other exception discards every write f made, so a partial write never becomes
            // visible.
            t.Rollback();
            throw;
        }
    }

    /// <summary>A consistent DB copy while the server is running (Testograf Monitor, the emergency copy).</summary>
    public void Backup(string toFile)
    {
        using var c = Open();
        // VACUUM INTO fails when its target file already exists and is not empty, so an earlier
        // copy is deleted first.
        if (File.Exists(toFile)) File.Delete(toFile);
        // The copy is made through its own connection and reflects the data committed at that
        // moment.
        c.Execute("VACUUM INTO @file", new { file = toFile });
    }

    /// <summary>
    /// Tables and indexes created on every start. UNIQUE constraints such as publications(org_id,
    /// hash) and participants(session_id, ident) reject duplicates inside the database.
    /// ux_signals_dedupe is a partial index, so it blocks a repeated dedupe value within a session
    /// only when dedupe is not null. activation_keys lacks max_devices and expires_at here because
    /// the constructor adds them.
    /// </summary>
    private const string Schema = """

CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS orgs(id TEXT PRIMARY KEY, name TEXT NOT NULL, created_at TEXT, license_token TEXT, disabled INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS users(id TEXT PRIMARY KEY, org_id TEXT, login TEXT UNIQUE NOT NULL, display_name TEXT, role TEXT NOT NULL, pass_hash TEXT NOT NULL, created_at TEXT, disabled INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS tokens(hash TEXT PRIMARY KEY, kind TEXT NOT NULL, subject_id TEXT NOT NULL, session_id TEXT, expires_at TEXT NOT NULL, created_at TEXT);
CREATE TABLE IF NOT EXISTS publications(id TEXT PRIMARY KEY, org_id TEXT NOT NULL, project_id TEXT, version_no INTEGER, title TEXT, hash TEXT NOT NULL, notes TEXT, created_at TEXT, uploaded_by TEXT, size INTEGER, UNIQUE(org_id, hash));
CREATE TABLE IF NOT EXISTS sessions(id TEXT PRIMARY KEY, org_id TEXT NOT NULL, owner_id TEXT NOT NULL, publication_id TEXT NOT NULL, code TEXT UNIQUE NOT NULL, title TEXT, group_name TEXT, state TEXT NOT NULL, settings_json TEXT NOT NULL, seed TEXT NOT NULL, created_at TEXT, opened_at TEXT, entry_closed_at TEXT, finished_at TEXT, results_released INTEGER DEFAULT 0, tournament_state TEXT, tournament_published INTEGER DEFAULT 0, tournament_started_at TEXT, ip_full_until TEXT, project_pass REAL);
CREATE TABLE IF NOT EXISTS session_hosts(session_id TEXT, user_id TEXT, PRIMARY KEY(session_id, user_id));
CREATE TABLE IF NOT EXISTS invites(id TEXT PRIMARY KEY, session_id TEXT NOT NULL, label TEXT, token_hash TEXT UNIQUE NOT NULL, state TEXT NOT NULL, created_at TEXT, revoked_at TEXT, uses INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS participants(id TEXT PRIMARY KEY, session_id TEXT NOT NULL, ident TEXT NOT NULL, display_name TEXT, nickname TEXT, code TEXT, invite_id TEXT, registered INTEGER DEFAULT 0, extra_attempts INTEGER DEFAULT 0, created_at TEXT, ip_group TEXT, UNIQUE(session_id, ident));
CREATE TABLE IF NOT EXISTS attempts(id TEXT PRIMARY KEY, session_id TEXT NOT NULL, participant_id TEXT NOT NULL, number INTEGER NOT NULL, state TEXT NOT NULL, variant_json TEXT NOT NULL, started_at TEXT, deadline_at TEXT, submitted_at TEXT, reason TEXT, rev INTEGER DEFAULT 0, void_reason TEXT, submit_id TEXT, earned REAL DEFAULT 0, max REAL DEFAULT 0, pending INTEGER DEFAULT 0, UNIQUE(participant_id, number));
CREATE INDEX IF NOT EXISTS ix_attempts_session ON attempts(session_id, state);
CREATE TABLE IF NOT EXISTS answers(attempt_id TEXT NOT NULL, question_id TEXT NOT NULL, seq INTEGER NOT NULL, data_json TEXT NOT NULL, updated_at TEXT, PRIMARY KEY(attempt_id, question_id));
CREATE TABLE IF NOT EXISTS attachments(id TEXT PRIMARY KEY, attempt_id TEXT NOT NULL, question_id TEXT NOT NULL, name TEXT, mime TEXT, size INTEGER, sha256 TEXT, path TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS manual_grades(attempt_id TEXT NOT NULL, question_id TEXT NOT NULL, points REAL, comment TEXT, reviewer TEXT, at TEXT, history_json TEXT, PRIMARY KEY(attempt_id, question_id));
CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT, org_id TEXT, session_id TEXT, actor TEXT, action TEXT, detail TEXT);
CREATE INDEX IF NOT EXISTS ix_audit_session ON audit(session_id, id);
CREATE TABLE IF NOT EXISTS ip_events(id INTEGER PRIMARY KEY AUTOINCREMENT, session_id TEXT, ip_group TEXT, participant_id TEXT, attempt_id TEXT, kind TEXT, at TEXT);
CREATE INDEX IF NOT EXISTS ix_ip_events ON ip_events(session_id, ip_group, at);
CREATE TABLE IF NOT EXISTS ip_full(id INTEGER PRIMARY KEY AUTOINCREMENT, session_id TEXT, ip_group TEXT, ip TEXT, expires_at TEXT);
CREATE TABLE IF NOT EXISTS signals(id TEXT PRIMARY KEY, session_id TEXT, attempt_id TEXT, participant_id TEXT, kind TEXT, severity TEXT, summary TEXT, data_json TEXT, created_at TEXT, resolved_at TEXT, resolved_by TEXT, dedupe TEXT);
CREATE UNIQUE INDEX IF NOT EXISTS ux_signals_dedupe ON signals(session_id, dedupe) WHERE dedupe IS NOT NULL;
CREATE TABLE IF NOT EXISTS input_events(id INTEGER PRIMARY KEY AUTOINCREMENT, session_id TEXT, attempt_id TEXT, data_json TEXT, at TEXT);
CREATE TABLE IF NOT EXISTS captcha_challenges(id TEXT PRIMARY KEY, purpose TEXT, session_code TEXT, state TEXT, created_at TEXT, expires_at TEXT, pass_hash TEXT, data TEXT, ip_group TEXT);
CREATE TABLE IF NOT EXISTS captcha_used(hash TEXT PRIMARY KEY, used_at TEXT);
CREATE TABLE IF NOT EXISTS activation_devices(key_id TEXT NOT NULL, device TEXT NOT NULL, first_at TEXT, last_at TEXT, PRIMARY KEY(key_id, device));
CREATE TABLE IF NOT EXISTS trial_devices(device TEXT PRIMARY KEY, first_at TEXT, last_at TEXT);
CREATE TABLE IF NOT EXISTS key_transfers(key_id TEXT NOT NULL, device TEXT, at_unix INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS activation_keys(id TEXT PRIMARY KEY, key_hash TEXT UNIQUE NOT NULL, kind TEXT, plan TEXT, licensee TEXT, days INTEGER, state TEXT, machine_id TEXT, created_at TEXT, used_at TEXT, token TEXT, note TEXT);

""";
}
