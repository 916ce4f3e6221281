/*
 * Opens and manages the local SQLite store. Init runs once per process under a lock: it builds the
 * data, attachment, backup and log folders under the local application data folder, sets the
 * connection string, creates the schema from an embedded script when the certificate table is
 * missing, and then adds any columns that older databases lack. After that, every helper opens its
 * own pooled connection with foreign keys turned on, runs one command and disposes the connection,
 * so Init must run before any of them. Work that needs several statements goes through
 * Transaction, whose body calls Exec and ExecScalar on the connection and transaction it is given.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Data.SQLite;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Data
{
    /// <summary>
    /// 数据库服务：ADO.NET 直连 certificates.db，首次建表执行嵌入的 001_init.sql。
    /// 数据位置：%LOCALAPPDATA%\CertGuard\
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Full path of certificates.db; it is null until Init has run.
        /// </summary>
        private static string _dbPath;
        public static string DatabasePath { get { return _dbPath; } }

        /// <summary>
        /// Lock for Init, so that concurrent first calls create the folders and the schema only
        /// once.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until Init runs, and it also serves as the initialized flag that Init checks at its
        /// start.
        /// </summary>
        private static string _connString;

        // 数据子目录
        public static string DataDirectory { get; private set; }
        public static string AttachmentsDirectory { get; private set; }
        public static string BackupDirectory { get; private set; }
        public static string LogsDirectory { get; private set; }

        public static void Init()
        {
            lock (Gate)
            {
                if (_connString != null) return;   // 幂等：已初始化则直接返回
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string baseDir = Path.Combine(appData, Branding.DataFolderName);
                DataDirectory = Path.Combine(baseDir, "data");
                AttachmentsDirectory = Path.Combine(DataDirectory, "attachments");
                BackupDirectory = Path.Combine(baseDir, "backups");
                LogsDirectory = Path.Combine(baseDir, "logs");

                // Directory.CreateDirectory also creates missing parents, so creating
                // DataDirectory first also creates the base folder that holds BackupDirectory and
                // LogsDirectory.
                if (!Directory.Exists(DataDirectory)) Directory.CreateDirectory(DataDirectory);
                if (!Directory.Exists(AttachmentsDirectory)) Directory.CreateDirectory(AttachmentsDirectory);
                if (!Directory.Exists(BackupDirectory)) Directory.CreateDirectory(BackupDirectory);
                if (!Directory.Exists(LogsDirectory)) Directory.CreateDirectory(LogsDirectory);

                _dbPath = Path.Combine(DataDirectory, "certificates.db");
                // Pooling lets the open-per-call pattern below reuse physical connections instead
                // of reopening the file each time.
                _connString = "Data Source=" + _dbPath + ";Version=3;Pooling=True;Busy Timeout=5000;";   // Busy Timeout：写锁冲突时最多等待 5 秒
                // Order matters: EnsureSchema and Migrate both call helpers that read _connString,
                // and Migrate only patches tables that already exist, so the schema has to be
                // created first.
                EnsureSchema();
                Migrate();
            }
        }


        /// <summary>新建参数，null 转为 DBNull。</summary>
        public static SQLiteParameter P(string name, object value)
        {
            // DBNull.Value is the ADO.NET marker for SQL NULL; the cast to object gives both
            // branches of the conditional the same type.
            return new SQLiteParameter(name, value == null ? (object)DBNull.Value : value);
        }

        // 每次调用开新连接。
        private static SQLiteConnection OpenConnection()
        {
            var cn = new SQLiteConnection(_connString);
            cn.Open();
            // 启用外键约束
            using (var pragma = new SQLiteCommand("PRAGMA foreign_keys=ON;", cn))
            {
                pragma.ExecuteNonQuery();
            }
            // The caller owns the returned open connection and must dispose it.
            return cn;
        }

        private static void Bind(SQLiteCommand cmd, SQLiteParameter[] ps)
        {
            // Null arrives only when a caller passes null explicitly; an empty params list gives
            // an empty array and also adds nothing.
            if (ps == null) return;
            for (int i = 0; i < ps.Length; i++) cmd.Parameters.Add(ps[i]);
        }

        /// <summary>SELECT → DataTable。每次新开连接。</summary>
        public static DataTable Query(string sql, params SQLiteParameter[] ps)
        {
            using (var cn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, cn))
            {
                Bind(cmd, ps);
                using (var da = new SQLiteDataAdapter(cmd))
                {
                    var dt = new DataTable();
                    // Fill copies every row into the DataTable, so the result stays usable after
                    // the connection is disposed.
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        /// <summary>返回首行首列。每次新开连接。</summary>
        public static object Scalar(string sql, params SQLiteParameter[] ps)
        {
            using (var cn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, cn))
            {
                Bind(cmd, ps);
                // Returns null when the query yields no rows and DBNull.Value when the first
                // column is NULL; Count and SchemaVersion handle both cases.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>返回首行首列转 int（用于 <code>COUNT</code>）。null/DBNull 视为 0。</summary>
        public static int Count(string sql, params SQLiteParameter[] ps)
        {
            object o = Scalar(sql, ps);
            // Example: SELECT MAX(x) over no rows yields DBNull, so 0 is returned; a value above
            // int.MaxValue makes Convert.ToInt32 throw OverflowException.
            if (o == null || o == DBNull.Value) return 0;
            return Convert.ToInt32(o);
        }

        /// <summary>有结果行即返回 true。</summary>
        public static bool Exists(string sql, params SQLiteParameter[] ps)
        {
            using (var cn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, cn))
            {
                Bind(cmd, ps);
                using (var r = cmd.ExecuteReader())
                {
                    // Only the first row is fetched, and the columns selected make no difference
                    // to the result.
                    return r.Read();
                }
            }
        }

        /// <summary>INSERT/UPDATE/DELETE → 受影响行数。每次新开连接。</summary>
        public static int Execute(string sql, params SQLiteParameter[] ps)
        {
            using (var cn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, cn))
            {
                Bind(cmd, ps);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>执行 INSERT 并在同一连接上返回 last_insert_rowid()。</summary>
        public static long InsertReturnId(string sql, params SQLiteParameter[] ps)
        {
            using (var cn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql + "; SELECT last_insert_rowid();", cn))
            {
                Bind(cmd, ps);
                object o = cmd.ExecuteScalar();
                // The value comes from the appended SELECT, and null is mapped to 0.
                return o == null ? 0 : Convert.ToInt64(o);
            }
        }

        /// <summary>
        /// 在同一连接上开事务执行 body(cn, tx)；成功提交，抛异常则回滚并重新抛出。
        /// </summary>
        public static void Transaction(Action<SQLiteConnection, SQLiteTransaction> body)
        {
            using (var cn = OpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                try
                {
                    // body must run its statements through Exec or ExecScalar with this cn and tx;
                    // Execute, Query and the other helpers open a separate connection that is
                    // outside the transaction.
                    body(cn, tx);
                    tx.Commit();
                }
                catch
                {
                    // A failing rollback is swallowed so that the rethrow below still carries the
                    // exception from body and not the one from the rollback.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        // ---- 事务内执行 ----

        public static int Exec(SQLiteConnection cn, SQLiteTransaction tx, string sql, params SQLiteParameter[] ps)
        {
            // Passing tx attaches the command to the caller's transaction, and cn must be the
            // connection handed to the Transaction body.
            using (var cmd = new SQLiteCommand(sql, cn, tx))
            {
                Bind(cmd, ps);
                return cmd.ExecuteNonQuery();
            }
        }
        public static object ExecScalar(SQLiteConnection cn, SQLiteTransaction tx, string sql, params SQLiteParameter[] ps)
        {
            // Same contract as Exec, but returns the first column of the first row.
            using (var cmd = new SQLiteCommand(sql, cn, tx))
            {
                Bind(cmd, ps);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>检查表是否存在。</summary>
        public static bool TableExists(string name)
        {
            // sqlite_master lists tables, indexes, views and triggers; the type filter keeps only
            // tables.
            object r = Scalar("SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name=@n",
                              P("@n", name));
            return r != null && Convert.ToInt32(r) > 0;
        }

        /// <summary>
        /// 启动时建表：certificate 表已存在则跳过，否则执行嵌入的建库脚本。
        /// </summary>
        public static void EnsureSchema()
        {
            try
            {
                // Only the certificate table decides whether the schema exists; the other tables
                // the script creates are not checked here.
                if (TableExists("certificate"))
                {
                    LogHelper.Info("证照库已存在: " + _dbPath);
                    return;                                   // 不跑 DDL
                }
                string sql = ReadEmbeddedInitSql();
                if (string.IsNullOrEmpty(sql))
                    throw new InvalidOperationException("未找到嵌入的建库脚本 001_init.sql");
                // 直接用 ADO.NET 跑 DDL，不走 OpenConnection。
                using (var cn = new SQLiteConnection(_connString))
                {
                    cn.Open();
                    using (var cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.CommandTimeout = 60;
                        // System.Data.SQLite runs every statement of a multi-statement script in
                        // one ExecuteNonQuery call.
                        cmd.ExecuteNonQuery();
                    }
                }
                LogHelper.Info("证照库初始化完成: " + _dbPath);
            }
            catch (Exception ex)
            {
                LogHelper.Error("建库失败: " + ex.Message);
                // The exception is rethrown after logging, so a failed schema creation stops Init
                // before Migrate runs.
                throw;
            }
        }

        // 幂等补列：旧库缺少的列在启动时补上（已有则跳过）。
        private static void Migrate()
        {
            // Each call is independent: a failure is logged inside EnsureColumn and the next
            // column is still tried.
            EnsureColumn("certificate", "reminder_offsets", "TEXT");
            // 变更流程字段
            EnsureColumn("lifecycle_event", "flow_status", "TEXT NOT NULL DEFAULT 'pending'");
            EnsureColumn("lifecycle_event", "expect_date", "TEXT");
            EnsureColumn("lifecycle_event", "prev_cert_no", "TEXT");
            EnsureColumn("lifecycle_event", "prev_expire_date", "TEXT");
            EnsureColumn("lifecycle_event", "new_cert_no", "TEXT");
            EnsureColumn("lifecycle_event", "new_issue_date", "TEXT");
            EnsureColumn("lifecycle_event", "new_expire_date", "TEXT");
            EnsureColumn("lifecycle_event", "approver_name", "TEXT");
            EnsureColumn("lifecycle_event", "approved_at", "TEXT");
            EnsureColumn("lifecycle_event", "done_at", "TEXT");
        }
        private static void EnsureColumn(string table, string column, string ddl)
        {
            try
            {
                // A missing table is not treated as an error; the method returns without logging.
                if (!TableExists(table)) return;
                bool exists = false;
                using (var cn = OpenConnection())
                using (var cmd = new SQLiteCommand("PRAGMA table_info(" + table + ")", cn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        if (string.Equals(Convert.ToString(r["name"]), column, StringComparison.OrdinalIgnoreCase))
                        { exists = true; break; }
                    }
                }
                if (exists) return;                      // 幂等：已有则不重加
                // ddl is appended verbatim after the column name, so it carries the type and any
                // constraint or default.
                Execute("ALTER TABLE " + table + " ADD COLUMN " + column + " " + ddl);
                LogHelper.Info("数据库迁移：新增字段 " + table + "." + column);
            }
            catch (Exception ex)
            {
                // Failures are downgraded to a warning, so startup continues without that column.
                LogHelper.Warn("数据库迁移失败 " + table + "." + column + "：" + ex.Message);
            }
        }

        /// <summary>读取嵌入资源 001_init.sql，找不到返回 null。</summary>
        private static string ReadEmbeddedInitSql()
        {
            Assembly asm = typeof(Db).Assembly;
            string resName = null;
            foreach (string n in asm.GetManifestResourceNames())
            {
                // Manifest resource names are prefixed with the default namespace and the folder
                // path, which is why a suffix match is used; the first matching name wins.
                if (n.EndsWith("001_init.sql", StringComparison.OrdinalIgnoreCase))
                {
                    resName = n;
                    break;
                }
            }
            if (resName == null) return null;
            using (Stream st = asm.GetManifestResourceStream(resName))
            using (var sr = new StreamReader(st, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>PRAGMA integrity_check；出错时返回错误文本。</summary>
        public static string IntegrityCheck()
        {
            try
            {
                // SQLite returns a single row 'ok' when the database passes; Scalar keeps only the
                // first row, so when there are several problems only the first message comes back.
                object o = Scalar("PRAGMA integrity_check");
                return o == null ? "unknown" : Convert.ToString(o);
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }

        /// <summary>schema_version 表中的最大版本号；无表或出错返回 0。</summary>
        public static int SchemaVersion
        {
            get
            {
                try
                {
                    // A database without the schema_version table reports version 0.
                    if (!TableExists("schema_version")) return 0;
                    object o = Scalar("SELECT MAX(version) FROM schema_version");
                    return (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);
                }
                catch { return 0; }
            }
        }
    }
}
