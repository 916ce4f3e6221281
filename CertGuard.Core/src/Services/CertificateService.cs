/*
 * Reads, saves, soft-deletes, restores, purges and exports certificate records kept in SQLite
 * through the Db helper. Every read path builds one joined query and turns each row into a
 * Certificate through Map, which also works out the due-date fields from the configured day
 * thresholds. Save checks the input, then in a single transaction finds or creates the linked
 * subject, category, department and owner rows by name before it inserts or updates the
 * certificate and writes history rows. After that transaction commits it rebuilds the reminder
 * plan, and a failure there is only logged. Purge removes child rows before the certificate row so
 * that its subqueries still find their parents.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Logging;
using CertGuard.Core.Models;

namespace CertGuard.Core.Services
{
    /// <summary>证照维护：增删改查、主体/分类/部门/责任人联动（不存在则自动新建）。</summary>
    public static class CertificateService
    {
        /// <summary>
        /// Shared column list for certificate reads. The LEFT JOINs keep certificates whose
        /// subject, category, department or owner row is missing, and IFNULL turns those names into
        /// empty strings. attachment_count counts only attachments that are current and not
        /// deleted. The text ends with a space after the is_deleted filter, so callers can append
        /// AND, ORDER BY or LIMIT clauses directly.
        /// </summary>
        private const string SelectSql =
            "SELECT c.id, c.internal_no, c.name, c.cert_no, c.subject_id, c.category_id, " +
            "c.owner_phone, c.issuing_authority, c.issue_date, c.expire_date, c.is_perpetual, c.need_annual_review, c.next_annual_date, " +
            "c.biz_status, c.importance, c.keep_location, c.cost_amount, c.remark, IFNULL(c.reminder_offsets,'') AS reminder_offsets, c.created_at, c.updated_at, " +
            "IFNULL(s.name,'') AS subject_name, IFNULL(cat.name,'') AS category_name, " +
            "IFNULL(o.name,'') AS org_name, IFNULL(u.display_name,'') AS owner_name, " +
            "(SELECT COUNT(1) FROM cert_attachment a WHERE a.cert_id=c.id AND a.is_deleted=0 AND a.is_current=1) AS attachment_count " +
            "FROM certificate c LEFT JOIN cert_subject s ON s.id=c.subject_id " +
            "LEFT JOIN cert_category cat ON cat.id=c.category_id " +
            "LEFT JOIN org_node o ON o.id=c.org_id " +
            "LEFT JOIN sys_user u ON u.id=c.owner_user_id " +
            "WHERE c.is_deleted=0 ";

        /// <summary>
        /// Null-tolerant converters used by Map. NULL or DBNull becomes "" or 0. Because of this, a
        /// cost stored as NULL comes back as 0, which matches how Save stores a zero cost.
        /// </summary>
        private static string S(object o) { return o == null || o == DBNull.Value ? "" : Convert.ToString(o); }
        private static int I(object o) { return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o); }
        private static long L(object o) { return o == null || o == DBNull.Value ? 0 : Convert.ToInt64(o); }

        /// <summary>
        /// Copies every selected column into a Certificate and then calls ComputeDerived. If cfg is
        /// null, the urgent, soon and approaching thresholds fall back to 30, 90 and 365 days. The
        /// row must contain every alias in SelectSql, or the indexer lookups throw.
        /// </summary>
        private static Certificate Map(DataRow r, AppConfig cfg)
        {
            var c = new Certificate
            {
                Id = S(r["id"]),
                InternalNo = S(r["internal_no"]),
                Name = S(r["name"]),
                CertNo = S(r["cert_no"]),
                SubjectId = S(r["subject_id"]),
                SubjectName = S(r["subject_name"]),
                CategoryId = S(r["category_id"]),
                CategoryName = S(r["category_name"]),
                OrgName = S(r["org_name"]),
                OwnerName = S(r["owner_name"]),
                Phone = S(r["owner_phone"]),
                IssuingAuthority = S(r["issuing_authority"]),
                IssueDate = S(r["issue_date"]),
                ExpireDate = S(r["expire_date"]),
                IsPerpetual = I(r["is_perpetual"]) == 1,
                NeedAnnualReview = I(r["need_annual_review"]) == 1,
                NextAnnualDate = S(r["next_annual_date"]),
                BizStatus = S(r["biz_status"]),
                Importance = S(r["importance"]),
                KeepLocation = S(r["keep_location"]),
                CostAmount = L(r["cost_amount"]),
                Remark = S(r["remark"]),
                ReminderOffsets = S(r["reminder_offsets"]),
                CreatedAt = S(r["created_at"]),
                UpdatedAt = S(r["updated_at"]),
                AttachmentCount = I(r["attachment_count"]),
            };
            int u = cfg == null ? 30 : cfg.DueUrgentDays;
            int so = cfg == null ? 90 : cfg.DueSoonDays;
            int ap = cfg == null ? 365 : cfg.DueApproachingDays;
            c.ComputeDerived(u, so, ap);
            return c;
        }

        /// <summary>
        /// Builds the list query by appending filters to SelectSql. A keyword is wrapped as
        /// %keyword% and matched against name, number, subject, category, owner, issuing authority
        /// and remark. A null, empty or "all" status adds no filter.
        /// </summary>
        public static List<Certificate> List(AppConfig cfg, string keyword, string statusFilter, int limit)
        {
            string sql = SelectSql;
            var ps = new List<SQLiteParameter>();
            if (!string.IsNullOrEmpty(keyword))
            {
                sql += " AND (c.name LIKE @kw OR c.cert_no LIKE @kw OR IFNULL(s.name,'') LIKE @kw OR IFNULL(cat.name,'') LIKE @kw OR IFNULL(u.display_name,'') LIKE @kw OR IFNULL(c.issuing_authority,'') LIKE @kw OR IFNULL(c.remark,'') LIKE @kw) ";
                ps.Add(Db.P("@kw", "%" + keyword + "%"));
            }
            if (!string.IsNullOrEmpty(statusFilter) && statusFilter != "all")
            {
                switch (statusFilter)
                {
                    // The date windows compare local calendar days and leave out perpetual
                    // certificates. "expired" is strictly before today, while the due windows
                    // include both ends. So a certificate that expires today is not expired and
                    // falls into due30, due90 and due365.
                    case "expired": sql += " AND c.is_perpetual=0 AND date(c.expire_date) < date('now','localtime') "; break;
                    case "due30": sql += " AND c.is_perpetual=0 AND date(c.expire_date) BETWEEN date('now','localtime') AND date('now','localtime','+30 day') "; break;
                    case "due90": sql += " AND c.is_perpetual=0 AND date(c.expire_date) BETWEEN date('now','localtime') AND date('now','localtime','+90 day') "; break;
                    case "due365": sql += " AND c.is_perpetual=0 AND date(c.expire_date) BETWEEN date('now','localtime') AND date('now','localtime','+365 day') "; break;
                    case "perpetual": sql += " AND c.is_perpetual=1 "; break;
                    // Any status value not listed above is treated as a literal biz_status and
                    // bound as a parameter.
                    default: sql += " AND c.biz_status=@st "; ps.Add(Db.P("@st", statusFilter)); break;
                }
            }
            // (c.is_perpetual=1) evaluates to 0 or 1, so perpetual certificates sort after all
            // dated ones. Within each group rows sort by expiry date, then by name.
            sql += " ORDER BY (c.is_perpetual=1), c.expire_date ASC, c.name ASC";
            // A limit of zero or less adds no LIMIT clause, which is how ExportTable gets every
            // matching row.
            if (limit > 0) sql += " LIMIT " + limit.ToString(CultureInfo.InvariantCulture);

            var list = new List<Certificate>();
            var dt = Db.Query(sql, ps.ToArray());
            for (int i = 0; i < dt.Rows.Count; i++) list.Add(Map(dt.Rows[i], cfg));
            return list;
        }

        public static Certificate Get(string id, AppConfig cfg)
        {
            // Selects the same columns as SelectSql so Map can be reused. Returns null when the id
            // does not exist or the certificate is soft-deleted.
            var dt = Db.Query(
                "SELECT c.id, c.internal_no, c.name, c.cert_no, c.subject_id, c.category_id, " +
                "c.owner_phone, c.issuing_authority, c.issue_date, c.expire_date, c.is_perpetual, c.need_annual_review, c.next_annual_date, " +
                "c.biz_status, c.importance, c.keep_location, c.cost_amount, c.remark, IFNULL(c.reminder_offsets,'') AS reminder_offsets, c.created_at, c.updated_at, " +
                "IFNULL(s.name,'') AS subject_name, IFNULL(cat.name,'') AS category_name, IFNULL(o.name,'') AS org_name, " +
                "IFNULL(u.display_name,'') AS owner_name, " +
                "(SELECT COUNT(1) FROM cert_attachment a WHERE a.cert_id=c.id AND a.is_deleted=0 AND a.is_current=1) AS attachment_count " +
                "FROM certificate c LEFT JOIN cert_subject s ON s.id=c.subject_id LEFT JOIN cert_category cat ON cat.id=c.category_id " +
                "LEFT JOIN org_node o ON o.id=c.org_id LEFT JOIN sys_user u ON u.id=c.owner_user_id " +
                "WHERE c.is_deleted=0 " +
                " AND c.id=@id", Db.P("@id", id));
            if (dt.Rows.Count == 0) return null;
            return Map(dt.Rows[0], cfg);
        }

        /// <summary>读取各业务字段的现有取值（去重），用于新建/编辑窗口的"可选建议"。</summary>
        public static List<string> DistinctValues(string field)
        {
            string sql;
            // The field name is matched without regard to case. Any value other than subject,
            // category or org, including null, falls through to owner display names. Each query
            // counts non-deleted certificates per entry and returns up to 60 names, most used
            // first. Ties are broken by name, or by sort_no for categories. Unused entries still
            // appear with a count of 0.
            switch ((field ?? "").ToLowerInvariant())
            {
                case "subject":
                    sql = "SELECT s.name, COUNT(c.id) AS cnt FROM cert_subject s LEFT JOIN certificate c ON c.subject_id=s.id AND c.is_deleted=0 WHERE s.is_deleted=0 AND IFNULL(s.name,'')<>'' GROUP BY s.id ORDER BY cnt DESC, s.name LIMIT 60";
                    break;
                case "category":
                    // Rows whose code is 'cat_root' are left out, so only real categories are
                    // offered. New categories created by EnsureCategory point to that row as their
                    // parent.
                    sql = "SELECT cat.name, COUNT(c.id) AS cnt FROM cert_category cat LEFT JOIN certificate c ON c.category_id=cat.id AND c.is_deleted=0 WHERE cat.is_deleted=0 AND cat.code<>'cat_root' AND IFNULL(cat.name,'')<>'' GROUP BY cat.id ORDER BY cnt DESC, cat.sort_no LIMIT 60";
                    break;
                case "org":
                    sql = "SELECT o.name, COUNT(c.id) AS cnt FROM org_node o LEFT JOIN certificate c ON c.org_id=o.id AND c.is_deleted=0 WHERE o.is_deleted=0 AND IFNULL(o.name,'')<>'' GROUP BY o.id ORDER BY cnt DESC, o.name LIMIT 60";
                    break;
                default:
                    sql = "SELECT u.display_name AS name, COUNT(c.id) AS cnt FROM sys_user u LEFT JOIN certificate c ON c.owner_user_id=u.id AND c.is_deleted=0 WHERE u.is_deleted=0 AND IFNULL(u.display_name,'')<>'' GROUP BY u.id ORDER BY cnt DESC, u.display_name LIMIT 60";
                    break;
            }
            var list = new List<string>();
            // A query failure is logged and gives back whatever was collected so far, usually an
            // empty list, so the suggestion UI keeps working. Empty names are skipped.
            try
            {
                var dt = Db.Query(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string v = Convert.ToString(dt.Rows[i][0]);
                    if (!string.IsNullOrEmpty(v)) list.Add(v);
                }
            }
            catch (Exception ex) { LogHelper.Warn("读取建议值失败(" + field + "): " + ex.Message); }
            return list;
        }

        /// <summary>证照总数（不含已删除）。</summary>
        public static int TotalCount()
        {
            // Both counts read the is_deleted flag directly and need no joins.
            return Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0");
        }

        /// <summary>回收站中的证照数量。</summary>
        public static int DeletedCount()
        {
            return Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=1");
        }

        /// <summary>回收站列表（已软删除的证照）。</summary>
        public static List<Certificate> ListDeleted(AppConfig cfg)
        {
            // Swaps the main filter to deleted rows. The attachment subquery uses a.is_deleted
            // rather than c.is_deleted, so only the outer WHERE clause changes. The most recently
            // deleted rows come first, capped at 500.
            string sql = SelectSql.Replace("WHERE c.is_deleted=0", "WHERE c.is_deleted=1") + " ORDER BY c.deleted_at DESC LIMIT 500";
            var list = new List<Certificate>();
            var dt = Db.Query(sql);
            for (int i = 0; i < dt.Rows.Count; i++) list.Add(Map(dt.Rows[i], cfg));
            return list;
        }

        /// <summary>保存（新增或更新）。成功返回 true；error 返回错误信息。</summary>
        public static bool Save(Certificate c, AppConfig cfg, out string error)
        {
            // Validation runs before any database work. The trimmed name and number are written
            // back onto the caller's object, and both must be non-empty. Non-perpetual
            // certificates need an expiry date.
            error = "";
            if (c == null) { error = "数据为空"; return false; }
            c.Name = (c.Name ?? "").Trim();
            c.CertNo = (c.CertNo ?? "").Trim();
            if (c.Name.Length == 0) { error = "请填写证照名称"; return false; }
            if (c.CertNo.Length == 0) { error = "请填写证照编号"; return false; }
            if (!c.IsPerpetual && string.IsNullOrEmpty(c.ExpireDate)) { error = "请填写到期日期，或勾选「长期有效」"; return false; }
            // The order check applies only when both dates parse. For example, issue 2021-05-01
            // with expiry 2020-05-01 is rejected, but an expiry string that cannot be parsed is
            // let through here.
            if (!c.IsPerpetual && !string.IsNullOrEmpty(c.IssueDate))
            {
                DateTime d1, d2;
                if (DateTime.TryParse(c.IssueDate, out d1) && DateTime.TryParse(c.ExpireDate, out d2) && d2 < d1) { error = "到期日期不能早于发证日期"; return false; }
            }

            try
            {
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // An empty Id means insert. New ids are 32 lowercase hex digits from a GUID with
                // no dashes.
                bool isNew = string.IsNullOrEmpty(c.Id);
                string id = isNew ? Guid.NewGuid().ToString("N") : c.Id;

                // The stored version is loaded before the transaction so that history rows can
                // compare the old expiry date and name with the new values.
                var old = isNew ? null : Get(c.Id, cfg);

                // Lookup resolution, the certificate write, the internal number increment and the
                // history rows all share one transaction, so a failure rolls all of them back
                // together.
                Db.Transaction((cn, tx) =>
                {
                    // 解析/创建关联主数据
                    string subjectId = EnsureSubject(cn, tx, c.SubjectName, now);
                    // An empty subject or category name maps to a default entry. An empty
                    // department or owner gives null, which is stored as NULL.
                    string catId = EnsureCategory(cn, tx, c.CategoryName, now);
                    string orgId = EnsureOrg(cn, tx, c.OrgName, now);
                    string userId = EnsureUser(cn, tx, c.OwnerName, now);

                    // A perpetual certificate always stores a NULL expiry, even if a date was
                    // typed in. Empty dates and a zero cost are also stored as NULL.
                    object expire = (!c.IsPerpetual && !string.IsNullOrEmpty(c.ExpireDate)) ? (object)c.ExpireDate : DBNull.Value;
                    object issue = !string.IsNullOrEmpty(c.IssueDate) ? (object)c.IssueDate : DBNull.Value;
                    object annualDate = !string.IsNullOrEmpty(c.NextAnnualDate) ? (object)c.NextAnnualDate : DBNull.Value;
                    object cost = c.CostAmount == 0 ? DBNull.Value : (object)c.CostAmount;

                    if (isNew)
                    {
                        // The number is taken inside this transaction, so the serial increment is
                        // undone if the insert fails.
                        string no = NextInternalNo(cn, tx);
                        c.InternalNo = no;
                        // New rows get source 'manual' and the same timestamp for created_at and
                        // updated_at. An empty status or importance defaults to active or normal.
                        Db.Exec(cn, tx,
                            "INSERT INTO certificate(id,internal_no,name,cert_no,subject_id,category_id,org_id,owner_user_id,owner_phone,issuing_authority,issue_date,expire_date,is_perpetual,need_annual_review,next_annual_date,biz_status,importance,keep_location,cost_amount,remark,reminder_offsets,source,created_at,updated_at) " +
                            "VALUES(@id,@no,@name,@certno,@sid,@cid,@oid,@uid,@phone,@auth,@issue,@expire,@perp,@annual,@annualdate,@status,@importance,@keep,@cost,@remark,@offsets,'manual',@now,@now)",
                            Db.P("@id", id), Db.P("@no", no), Db.P("@name", c.Name), Db.P("@certno", c.CertNo), Db.P("@sid", subjectId), Db.P("@cid", catId), Db.P("@oid", orgId), Db.P("@uid", userId),
                            Db.P("@phone", c.Phone), Db.P("@auth", c.IssuingAuthority), Db.P("@issue", issue), Db.P("@expire", expire), Db.P("@perp", c.IsPerpetual ? 1 : 0), Db.P("@annual", c.NeedAnnualReview ? 1 : 0), Db.P("@annualdate", annualDate),
                            Db.P("@status", string.IsNullOrEmpty(c.BizStatus) ? "active" : c.BizStatus), Db.P("@importance", string.IsNullOrEmpty(c.Importance) ? "normal" : c.Importance),
                            Db.P("@keep", c.KeepLocation), Db.P("@cost", cost), Db.P("@remark", c.Remark), Db.P("@offsets", string.IsNullOrEmpty(c.ReminderOffsets) ? (object)DBNull.Value : c.ReminderOffsets), Db.P("@now", now));
                        // Id and InternalNo are set on the caller's object so that the reminder
                        // rebuild and the log line below can use them.
                        c.Id = id;
                        // 字段历史：新建
                        WriteHistory(cn, tx, id, "create", "", c.Name, now);
                    }
                    else
                    {
                        // The update writes every editable column and bumps row_version. Unlike
                        // the insert, BizStatus and Importance are written exactly as given, with
                        // no defaults.
                        Db.Exec(cn, tx,
                            "UPDATE certificate SET name=@name,cert_no=@certno,subject_id=@sid,category_id=@cid,org_id=@oid,owner_user_id=@uid,owner_phone=@phone,issuing_authority=@auth,issue_date=@issue,expire_date=@expire,is_perpetual=@perp,need_annual_review=@annual,next_annual_date=@annualdate,biz_status=@status,importance=@importance,keep_location=@keep,cost_amount=@cost,remark=@remark,reminder_offsets=@offsets,updated_at=@now,row_version=row_version+1 WHERE id=@id",
                            Db.P("@name", c.Name), Db.P("@certno", c.CertNo), Db.P("@sid", subjectId), Db.P("@cid", catId), Db.P("@oid", orgId), Db.P("@uid", userId),
                            Db.P("@phone", c.Phone), Db.P("@auth", c.IssuingAuthority), Db.P("@issue", issue), Db.P("@expire", expire), Db.P("@perp", c.IsPerpetual ? 1 : 0), Db.P("@annual", c.NeedAnnualReview ? 1 : 0), Db.P("@annualdate", annualDate),
                            Db.P("@status", c.BizStatus), Db.P("@importance", c.Importance),
                            Db.P("@keep", c.KeepLocation), Db.P("@cost", cost), Db.P("@remark", c.Remark), Db.P("@offsets", string.IsNullOrEmpty(c.ReminderOffsets) ? (object)DBNull.Value : c.ReminderOffsets), Db.P("@now", now), Db.P("@id", id));
                        // An expiry change gets its own history row. A general edit row is always
                        // written, carrying the old and new name.
                        if (old != null && old.ExpireDate != c.ExpireDate)
                            WriteHistory(cn, tx, id, "expire_date", old.ExpireDate, c.ExpireDate, now);
                        WriteHistory(cn, tx, id, "edit", old == null ? "" : old.Name, c.Name, now);
                    }
                });

                // 依据规则重建该证照的提醒计划
                try { ReminderEngine.RebuildPlan(c.Id, c.ExpireDate, c.IsPerpetual, cfg, c.ReminderOffsets); }
                catch (Exception ex) { LogHelper.Warn("重建提醒计划失败: " + ex.Message); }

                // Reached only after the transaction has committed. A failed reminder rebuild
                // still counts as a successful save.
                LogHelper.Info((isNew ? "新增证照 " : "编辑证照 ") + c.Name + " [" + c.InternalNo + "]");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from validation onwards inside the try, including a rolled-back
                // transaction, is turned into a false result with the message.
                error = "保存失败：" + ex.Message;
                LogHelper.Error("保存证照失败: " + ex);
                return false;
            }
        }

        /// <summary>
        /// change_type is "create" only for the "create" field key. Every other key, such as
        /// expire_date or edit, is recorded as "edit".
        /// </summary>
        private static void WriteHistory(SQLiteConnection cn, SQLiteTransaction tx, string certId, string field, string oldVal, string newVal, string now)
        {
            Db.Exec(cn, tx,
                "INSERT INTO cert_field_history(cert_id,field_key,old_value,new_value,change_type,changed_at) VALUES(@c,@f,@o,@n,@t,@now)",
                Db.P("@c", certId), Db.P("@f", field), Db.P("@o", oldVal), Db.P("@n", newVal), Db.P("@t", field == "create" ? "create" : "edit"), Db.P("@now", now));
        }

        /// <summary>
        /// Finds a non-deleted subject by exact trimmed name; if several share the name, the first
        /// one returned is used. Otherwise it inserts one of type company whose code is "S" plus
        /// the first 10 id digits in upper case.
        /// </summary>
        private static string EnsureSubject(SQLiteConnection cn, SQLiteTransaction tx, string name, string now)
        {
            string n = string.IsNullOrEmpty(name) ? "默认主体" : name.Trim();
            var v = Db.ExecScalar(cn, tx, "SELECT id FROM cert_subject WHERE name=@n AND is_deleted=0 LIMIT 1", Db.P("@n", n));
            if (v != null && v != DBNull.Value) return Convert.ToString(v);
            string id = Guid.NewGuid().ToString("N");
            Db.Exec(cn, tx, "INSERT INTO cert_subject(id,code,name,subject_type,status,created_at) VALUES(@id,@code,@n,'company','active',@now)",
                Db.P("@id", id), Db.P("@code", "S" + id.Substring(0, 10).ToUpperInvariant()), Db.P("@n", n), Db.P("@now", now));
            return id;
        }

        /// <summary>
        /// Same lookup-or-create pattern for categories. New ones sit under 'cat_root' with sort_no
        /// 99, and their code is "C" plus 10 id digits.
        /// </summary>
        private static string EnsureCategory(SQLiteConnection cn, SQLiteTransaction tx, string name, string now)
        {
            string n = string.IsNullOrEmpty(name) ? "其他" : name.Trim();
            var v = Db.ExecScalar(cn, tx, "SELECT id FROM cert_category WHERE name=@n AND is_deleted=0 LIMIT 1", Db.P("@n", n));
            if (v != null && v != DBNull.Value) return Convert.ToString(v);
            string id = Guid.NewGuid().ToString("N");
            Db.Exec(cn, tx, "INSERT INTO cert_category(id,parent_id,code,name,sort_no,status,created_at) VALUES(@id,'cat_root',@code,@n,99,'active',@now)",
                Db.P("@id", id), Db.P("@code", "C" + id.Substring(0, 10).ToUpperInvariant()), Db.P("@n", n), Db.P("@now", now));
            return id;
        }

        /// <summary>
        /// Returns null for an empty name, leaving org_id NULL. New departments have no parent and
        /// a code of "O" plus 10 id digits.
        /// </summary>
        private static string EnsureOrg(SQLiteConnection cn, SQLiteTransaction tx, string name, string now)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return null;
            var v = Db.ExecScalar(cn, tx, "SELECT id FROM org_node WHERE name=@n AND is_deleted=0 LIMIT 1", Db.P("@n", n));
            if (v != null && v != DBNull.Value) return Convert.ToString(v);
            string id = Guid.NewGuid().ToString("N");
            Db.Exec(cn, tx, "INSERT INTO org_node(id,parent_id,code,name,node_type,sort_no,status,created_at) VALUES(@id,NULL,@code,@n,'department',0,'active',@now)",
                Db.P("@id", id), Db.P("@code", "O" + id.Substring(0, 10).ToUpperInvariant()), Db.P("@n", n), Db.P("@now", now));
            return id;
        }

        /// <summary>
        /// Matches on display_name. A new user gets the login name "u_" plus the first 12 id
        /// digits.
        /// </summary>
        private static string EnsureUser(SQLiteConnection cn, SQLiteTransaction tx, string name, string now)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return null;
            var v = Db.ExecScalar(cn, tx, "SELECT id FROM sys_user WHERE display_name=@n AND is_deleted=0 LIMIT 1", Db.P("@n", n));
            if (v != null && v != DBNull.Value) return Convert.ToString(v);
            string id = Guid.NewGuid().ToString("N");
            Db.Exec(cn, tx, "INSERT INTO sys_user(id,login_name,display_name,status,created_at) VALUES(@id,@login,@n,'active',@now)",
                Db.P("@id", id), Db.P("@login", "u_" + id.Substring(0, 12)), Db.P("@n", n), Db.P("@now", now));
            return id;
        }

        /// <summary>
        /// Increments the CERT_INTERNAL serial, stamps the current year into current_period, then
        /// reads the serial back. If no value is read, 1 is used. Serial 42 in year 2025 gives
        /// "ZL-2025-000042". The year comes from the clock and does not change the stored serial.
        /// </summary>
        private static string NextInternalNo(SQLiteConnection cn, SQLiteTransaction tx)
        {
            string year = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
            Db.Exec(cn, tx, "UPDATE number_rule SET current_serial=current_serial+1,current_period=@p WHERE code='CERT_INTERNAL'", Db.P("@p", year));
            var v = Db.ExecScalar(cn, tx, "SELECT current_serial FROM number_rule WHERE code='CERT_INTERNAL'");
            int serial = v == null || v == DBNull.Value ? 1 : Convert.ToInt32(v);
            return "ZL-" + year + "-" + serial.ToString("D6", CultureInfo.InvariantCulture);
        }

        public static void SoftDelete(string id)
        {
            // Two separate statements with no shared transaction. The certificate row stays in
            // place, so Restore can bring it back.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Db.Execute("UPDATE certificate SET is_deleted=1,deleted_at=@t,updated_at=@t WHERE id=@id", Db.P("@t", now), Db.P("@id", id));
            // Soft delete disables the reminder plans; Restore enables them again.
            Db.Execute("UPDATE reminder_plan SET enabled=0 WHERE cert_id=@id", Db.P("@id", id));
            LogHelper.Info("移入回收站: " + id);
        }

        public static void Restore(string id)
        {
            // Only reminder plans that are not themselves deleted are switched back on.
            Db.Execute("UPDATE certificate SET is_deleted=0,deleted_at=NULL WHERE id=@id", Db.P("@id", id));
            Db.Execute("UPDATE reminder_plan SET enabled=1 WHERE cert_id=@id AND is_deleted=0", Db.P("@id", id));
            LogHelper.Info("从回收站恢复: " + id);
        }

        /// <summary>
        /// File cleanup runs first, and a failure there is only logged so the database rows are
        /// still removed.
        /// </summary>
        public static void Purge(string id)
        {
            // 先清理该证照的附件，再删除数据库中的相关记录
            try { AttachmentService.PurgeForCertificate(id); }
            catch (Exception ex) { LogHelper.Warn("清理附件失败: " + ex.Message); }
            // Delete order matters. delivery_log and reminder_node are found through subqueries on
            // reminder_task and reminder_plan, so those parent rows must still exist when the
            // children are deleted. The certificate row goes last.
            Db.Transaction((cn, tx) =>
            {
                Db.Exec(cn, tx, "DELETE FROM cert_attachment WHERE cert_id=@id", Db.P("@id", id));
                Db.Exec(cn, tx, "DELETE FROM cert_field_history WHERE cert_id=@id", Db.P("@id", id));
                Db.Exec(cn, tx, "DELETE FROM todo_item WHERE cert_id=@id", Db.P("@id", id));
                Db.Exec(cn, tx, "DELETE FROM delivery_log WHERE task_id IN (SELECT id FROM reminder_task WHERE cert_id=@id)", Db.P("@id", id));
                Db.Exec(cn, tx, "DELETE FROM reminder_task WHERE cert_id=@id", Db.P("@id", id));
                Db.Exec(cn, tx, "DELETE FROM reminder_node WHERE plan_id IN (SELECT id FROM reminder_plan WHERE cert_id=@id)", Db.P("@id", id));
                Db.Exec(cn, tx, "DELETE FROM reminder_plan WHERE cert_id=@id", Db.P("@id", id));
                Db.Exec(cn, tx, "DELETE FROM certificate WHERE id=@id", Db.P("@id", id));
            });
            LogHelper.Info("彻底删除证照: " + id);
        }

        /// <summary>按筛选条件导出证照数据为 DataTable。</summary>
        public static DataTable ExportTable(AppConfig cfg, string keyword, string statusFilter)
        {
            // Reuses List with no limit, so the export matches the on-screen filters.
            var list = List(cfg, keyword, statusFilter, 0);
            var dt = new DataTable();
            // Eighteen untyped (string) columns. The values added below must stay in the same
            // order.
            dt.Columns.Add("内部编号"); dt.Columns.Add("证照名称"); dt.Columns.Add("证照编号"); dt.Columns.Add("证照主体");
            dt.Columns.Add("分类"); dt.Columns.Add("管理部门"); dt.Columns.Add("责任人"); dt.Columns.Add("联系电话");
            dt.Columns.Add("发证机关"); dt.Columns.Add("发证日期"); dt.Columns.Add("到期日期"); dt.Columns.Add("剩余天数");
            dt.Columns.Add("状态"); dt.Columns.Add("风险等级"); dt.Columns.Add("重要度"); dt.Columns.Add("保管位置");
            dt.Columns.Add("费用(元)"); dt.Columns.Add("备注");
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                // Perpetual certificates show "长期有效" instead of an expiry date. Cost is stored in
                // hundredths, so 12345 is exported as "123.45".
                dt.Rows.Add(c.InternalNo, c.Name, c.CertNo, c.SubjectName, c.CategoryName, c.OrgName, c.OwnerName, c.Phone,
                    c.IssuingAuthority, c.IssueDate, c.IsPerpetual ? "长期有效" : c.ExpireDate, c.RemainText,
                    c.DisplayStatusText, c.RiskText, c.Importance, c.KeepLocation, (c.CostAmount / 100.0).ToString("0.00", CultureInfo.InvariantCulture), c.Remark);
            }
            return dt;
        }
    }
}
