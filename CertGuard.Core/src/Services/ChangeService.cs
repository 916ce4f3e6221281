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
    /// <summary>
    /// 续证 / 变更办理单服务。
    ///
    /// F-10 极简审批：
    ///   办理单 : 待审批(pending) → 办理中(doing) → 已完成(completed) / 已取消(cancelled)
    ///
    ///   Approve   ：待审批 → 办理中，同步在事务里创建一份来源=办理单的
    ///               审批申请 + 一步通过记录，保证 F-08 审批记录里能追到它；
    ///   Complete  ：办理中 → 已完成，把新值回写到证照（这才真正落一笔账），
    ///               写字段变更历史，证照状态恢复为「正常」。
    ///
    /// 办理单跟「启用申请」互不干扰：启用是把证照从「已归档」弄回「正常」，
    /// 办理单是把旧证换成新证 / 改一下信息，两件事走两张表。
    /// </summary>
    public static class ChangeService
    {
        /// <summary>统一的关联查询（连带证照名/单位/主体/负责人，列表和详情共用）。</summary>
        private const string SelectSql =
            "SELECT e.id, e.cert_id, e.event_type, IFNULL(e.event_date,'') AS event_date, " +
            "IFNULL(e.flow_status,'pending') AS flow_status, IFNULL(e.expect_date,'') AS expect_date, " +
            "IFNULL(e.prev_cert_no,'') AS prev_cert_no, IFNULL(e.prev_expire_date,'') AS prev_expire_date, " +
            "IFNULL(e.new_cert_no,'') AS new_cert_no, IFNULL(e.new_issue_date,'') AS new_issue_date, " +
            "IFNULL(e.new_expire_date,'') AS new_expire_date, IFNULL(e.approver_name,'') AS approver_name, " +
            "IFNULL(e.approved_at,'') AS approved_at, IFNULL(e.done_at,'') AS done_at, " +
            "IFNULL(e.amount,0) AS amount, IFNULL(e.remark,'') AS remark, e.created_at, " +
            "IFNULL(c.name,'') AS cert_name, IFNULL(c.cert_no,'') AS cert_no, " +
            "IFNULL(c.expire_date,'') AS current_expire, IFNULL(c.is_perpetual,0) AS is_perpetual, " +
            "IFNULL(s.name,'') AS subject_name, IFNULL(o.name,'') AS org_name, " +
            "IFNULL(u.display_name,'') AS owner_name " +
            "FROM lifecycle_event e " +
            "LEFT JOIN certificate c ON c.id=e.cert_id " +
            "LEFT JOIN cert_subject s ON s.id=c.subject_id " +
            "LEFT JOIN org_node o ON o.id=c.org_id " +
            "LEFT JOIN sys_user u ON u.id=c.owner_user_id ";

        /// <summary>
        /// Only these four event types count as orders, and List and ListByCert hide every other
        /// lifecycle_event row. The same four values are written out again in the count, open and
        /// map queries below, so a new type has to be added in each place.
        /// </summary>
        private const string TypeFilter = " WHERE e.event_type IN ('renew','annual','change','cancel') ";

        /// <summary>
        /// Builds the SQL step by step. A null, empty or "all" status adds no status filter. A
        /// keyword is trimmed and matched as a substring against the certificate name, the
        /// certificate number, the remark and the new number. A limit of zero or less returns every
        /// row. Within each status group, an empty expect_date sorts as 9999-12-31, so undated
        /// orders come after dated ones, newest first among themselves.
        /// </summary>
        public static List<CertChange> List(string status, string keyword, int limit)
        {
            string sql = SelectSql + TypeFilter;
            List<SQLiteParameter> pl = new List<SQLiteParameter>();
            if (!string.IsNullOrEmpty(status) && status != "all")
            {
                sql += " AND e.flow_status=@st";
                pl.Add(Db.P("@st", status));
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                sql += " AND (c.name LIKE @kw OR IFNULL(c.cert_no,'') LIKE @kw OR IFNULL(e.remark,'') LIKE @kw OR IFNULL(e.new_cert_no,'') LIKE @kw)";
                pl.Add(Db.P("@kw", "%" + keyword.Trim() + "%"));
            }
            // 待审批的排最前面，预计完成日近的其次
            sql += " ORDER BY CASE e.flow_status WHEN 'pending' THEN 0 WHEN 'doing' THEN 1 ELSE 2 END, "
                 + "IFNULL(NULLIF(e.expect_date,''),'9999-12-31') ASC, e.created_at DESC";
            // The limit is appended as an invariant-culture integer rather than a parameter, while
            // status and keyword always travel as parameters.
            if (limit > 0) sql += " LIMIT " + limit.ToString(CultureInfo.InvariantCulture);

            List<CertChange> l = new List<CertChange>();
            DataTable dt = Db.Query(sql, pl.ToArray());
            for (int i = 0; i < dt.Rows.Count; i++) l.Add(Map(dt.Rows[i]));
            return l;
        }

        /// <summary>
        /// Returns every order for one certificate, newest first. A null or empty id returns an
        /// empty list without querying.
        /// </summary>
        public static List<CertChange> ListByCert(string certId)
        {
            if (string.IsNullOrEmpty(certId)) return new List<CertChange>();
            DataTable dt = Db.Query(SelectSql + TypeFilter + " AND e.cert_id=@c ORDER BY e.created_at DESC",
                Db.P("@c", certId));
            List<CertChange> l = new List<CertChange>();
            for (int i = 0; i < dt.Rows.Count; i++) l.Add(Map(dt.Rows[i]));
            return l;
        }

        /// <summary>
        /// Unlike the list methods, this lookup does not apply TypeFilter, so any lifecycle_event
        /// row with this id is mapped. A null or empty id and a missing row both give null. Save,
        /// Approve, Complete and Cancel all read the current state through it.
        /// </summary>
        public static CertChange Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            DataTable dt = Db.Query(SelectSql + " WHERE e.id=@id", Db.P("@id", id));
            return dt.Rows.Count == 0 ? null : Map(dt.Rows[0]);
        }

        /// <summary>待审批 / 办理中的数量（办理状态汇总卡片用）。</summary>
        public static int CountStatus(string status)
        {
            // Any database error is swallowed and reported as zero, so a summary card shows 0
            // instead of failing.
            try
            {
                return Db.Count("SELECT COUNT(1) FROM lifecycle_event WHERE event_type IN ('renew','annual','change','cancel') AND flow_status=@s",
                    Db.P("@s", status));
            }
            catch { return 0; }
        }

        /// <summary>本月已完成数量（办理状态汇总卡片用）。</summary>
        public static int CompletedThisMonth()
        {
            try
            {
                // Builds the first day of the current month as yyyy-MM-dd. Because done_at is
                // stored as yyyy-MM-dd HH:mm:ss, a plain string comparison works: "YYYY-MM-05
                // 10:00:00" compares greater than "YYYY-MM-01". A query error returns 0.
                string first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return Db.Count("SELECT COUNT(1) FROM lifecycle_event WHERE event_type IN ('renew','annual','change','cancel') AND flow_status='completed' AND IFNULL(done_at,'')>=@f",
                    Db.P("@f", first));
            }
            catch { return 0; }
        }

        /// <summary>
        /// 某证照是否已有「进行中」的办理/变更（待审批+办理中）。
        ///
        /// 这是「禁校验」改动允许重复提交之后补的安全网：审批和办理流程是线性的，
        /// 不能让经办人跳过第一步重复走一遍。
        /// </summary>
        public static bool HasOpen(string certId)
        {
            // Returns false both for an empty id and when the query fails, so a database error
            // reads as "no open order". LIMIT 1 stops at the first match.
            if (string.IsNullOrEmpty(certId)) return false;
            try
            {
                return Db.Exists("SELECT 1 FROM lifecycle_event WHERE cert_id=@c AND event_type IN ('renew','annual','change','cancel') AND flow_status IN ('pending','doing') LIMIT 1",
                    Db.P("@c", certId));
            }
            catch { return false; }
        }

        /// <summary>
        /// 哪些证照有进行中的办理单，返回 证照ID → 办理单状态中文（待审批 / 办理中）。
        /// 供证照台账页给台账标一个「办理中」标记用。
        /// </summary>
        public static Dictionary<string, string> OpenMap()
        {
            // Certificate ids are compared ordinally, so keys must match exactly, case included.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // When a certificate has both a pending and a doing order, MAX over the strings
                // picks 'pending' because it sorts after 'doing', so the page shows the pending
                // label. Certificates without an open order are absent from the map.
                DataTable dt = Db.Query("SELECT cert_id, MAX(flow_status) AS st FROM lifecycle_event WHERE event_type IN ('renew','annual','change','cancel') AND flow_status IN ('pending','doing') GROUP BY cert_id");
                for (int i = 0; i < dt.Rows.Count; i++)
                    d[Convert.ToString(dt.Rows[i][0])] = CertChange.StatusName(Convert.ToString(dt.Rows[i][1]));
            }
            catch { }
            // On a query failure the map comes back empty or partly filled, never null.
            return d;
        }

        // ================================================================
        // 增 / 改：登记一次线下已做完的事由
        // ================================================================

        /// <summary>
        /// 登记办理单。没有 Id 就是新登记（待审批），有 Id 就是修改已有的待审批或办理中的单子。
        /// 重复提交不拦（「禁校验」），管理员凭证明自己把关。
        /// </summary>
        public static bool Save(CertChange c, out string error)
        {
            // Checks run in this order: null order, missing certificate id, certificate not found,
            // then each filled-in date, then the issue/expiry ordering. The first failure sets
            // error and returns before anything is written.
            error = null;
            if (c == null) { error = "没有可保存的内容"; return false; }
            if (string.IsNullOrEmpty(c.CertId)) { error = "请先选择要办理的证照"; return false; }

            // The certificate is loaded even for edits, with a null config. A new order copies the
            // certificate's current number and expiry as its previous values and snapshot.
            Certificate cert = CertificateService.Get(c.CertId, null);
            if (cert == null) { error = "证照不存在或已被删除"; return false; }

            // 日期格式校验（留空允许，填了就要对）
            DateTime dt;
            // Empty strings skip parsing, so every date may be left blank at registration.
            // Complete later insists on NewExpireDate.
            if (!string.IsNullOrEmpty(c.ExpectDate) && !DateTime.TryParse(c.ExpectDate, out dt))
            {
                error = "预计完成日期格式不正确（应为 2026-12-31）"; return false;
            }
            if (!string.IsNullOrEmpty(c.NewExpireDate) && !DateTime.TryParse(c.NewExpireDate, out dt))
            {
                error = "新到期日期格式不正确（应为 2026-12-31）"; return false;
            }
            if (!string.IsNullOrEmpty(c.NewIssueDate) && !DateTime.TryParse(c.NewIssueDate, out dt))
            {
                error = "新发证日期格式不正确（应为 2026-12-31）"; return false;
            }
            // 新到期日不能早于新发证日
            if (!string.IsNullOrEmpty(c.NewExpireDate) && !string.IsNullOrEmpty(c.NewIssueDate))
            {
                // Both dates parsed above and are compared as dates, whatever form they were
                // typed in. Equal dates are rejected as well as earlier ones.
                DateTime issued;
                if (DateTime.TryParse(c.NewExpireDate, out dt) && DateTime.TryParse(c.NewIssueDate, out issued) && dt <= issued)
                {
                    error = "新到期日期必须晚于新发证日期"; return false;
                }
            }

            // Timestamps use the invariant yyyy-MM-dd HH:mm:ss form, which the string comparisons
            // in the count queries depend on.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // An empty Id selects the insert path. Any non-empty Id is treated as an existing
            // order and edited.
            bool isNew = string.IsNullOrEmpty(c.Id);
            try
            {
                if (isNew)
                {
                    // Fills in the caller's object directly, so after a successful insert that
                    // CertChange carries the new Id, pending status, previous values and creation
                    // time.
                    if (string.IsNullOrEmpty(c.ApplyDate)) c.ApplyDate = DateTime.Today.ToString("yyyy-MM-dd");
                    c.PrevCertNo = cert.CertNo ?? "";
                    // For a perpetual certificate the literal 长期 label is stored as the previous
                    // expiry instead of its date. The snapshot below follows the same rule.
                    c.PrevExpireDate = cert.IsPerpetual ? "长期" : cert.ExpireDate ?? "";
                    c.Id = Guid.NewGuid().ToString("N");
                    c.FlowStatus = "pending";
                    c.CreatedAt = now;

                    // result starts as 'open'. before_snapshot_json keeps the certificate's
                    // number, issue date and expiry as they stood at registration, which Complete
                    // later pairs with after_snapshot_json.
                    Db.Execute(
                        "INSERT INTO lifecycle_event(id,cert_id,event_type,event_date,result,flow_status,"
                     + "prev_cert_no,prev_expire_date,new_cert_no,new_issue_date,new_expire_date,"
                     + "expect_date,amount,approver_name,remark,before_snapshot_json,created_at) "
                     + "VALUES(@id,@cert,@type,@date,'open',@flow,@pno,@pexp,@nno,@nissue,@nexp,"
                     + "@expect,@amt,@appr,@remark,@snap,@now)",
                        Db.P("@id", c.Id), Db.P("@cert", c.CertId), Db.P("@type", c.ChangeType),
                        Db.P("@date", c.ApplyDate), Db.P("@flow", c.FlowStatus),
                        Db.P("@pno", c.PrevCertNo), Db.P("@pexp", c.PrevExpireDate),
                        Db.P("@nno", c.NewCertNo), Db.P("@nissue", c.NewIssueDate), Db.P("@nexp", c.NewExpireDate),
                        Db.P("@expect", c.ExpectDate), Db.P("@amt", c.Amount),
                        Db.P("@appr", c.ApproverName), Db.P("@remark", c.Remark),
                        Db.P("@snap", Snapshot(cert.CertNo, cert.IssueDate, cert.IsPerpetual ? "长期" : cert.ExpireDate)),
                        Db.P("@now", now));
                    LogHelper.Info("登记" + c.TypeText + "：证书「" + cert.Name + "」办理单 " + c.Id);
                }
                else
                {
                    // Edits reload the stored row to check its status. The UPDATE leaves out
                    // cert_id, the previous values and flow_status, so an edit can neither move an
                    // order to another certificate nor change its state.
                    CertChange old = Get(c.Id);
                    if (old == null) { error = "办理单不存在"; return false; }
                    // Pending and approved (办理中) orders may be edited, so the new values can be
                    // filled in before completion; completed and cancelled ones are fixed.
                    if (old.FlowStatus != "pending" && old.FlowStatus != "doing")
                    {
                        error = "该办理单已经" + old.StatusText + "，只有「待审批」「办理中」状态可以修改";
                        return false;
                    }
                    // ApplyDate is written as given. Unlike the insert path, an empty value is not
                    // defaulted to today here.
                    Db.Execute(
                        "UPDATE lifecycle_event SET event_type=@type,event_date=@date,"
                     + "new_cert_no=@nno,new_issue_date=@nissue,new_expire_date=@nexp,"
                     + "expect_date=@expect,amount=@amt,approver_name=@appr,remark=@remark WHERE id=@id",
                        Db.P("@type", c.ChangeType), Db.P("@date", c.ApplyDate),
                        Db.P("@nno", c.NewCertNo), Db.P("@nissue", c.NewIssueDate), Db.P("@nexp", c.NewExpireDate),
                        Db.P("@expect", c.ExpectDate), Db.P("@amt", c.Amount),
                        Db.P("@appr", c.ApproverName), Db.P("@remark", c.Remark),
                        Db.P("@id", c.Id));
                }
                // Both paths reach this line only after their write succeeded. A database
                // exception is caught below, logged and turned into an error message.
                return true;
            }
            catch (Exception ex) { LogHelper.Error("保存办理单失败：" + ex.Message); error = "保存失败：" + ex.Message; return false; }
        }

        // ================================================================
        // 审批 / 办理完成 / 取消
        // ================================================================

        /// <summary>审批通过：办理中。同步在事务里生成一份「审批申请 + 一步通过」记录。</summary>
        public static bool Approve(string id, string approverName, out string error)
        {
            error = null;
            // The status check here only gives an early, readable error. The guarded UPDATE inside
            // the transaction makes the final decision.
            CertChange c = Get(id);
            if (c == null) { error = "办理单不存在"; return false; }
            if (c.FlowStatus != "pending") { error = "只有「待审批」的办理单可以通过，当前是" + c.StatusText; return false; }
            // A blank approver falls back to the default 经办人 label, which is stored on the order
            // and written into the step opinion.
            if (string.IsNullOrWhiteSpace(approverName)) approverName = "经办人";

            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The request id is created before the transaction so that the request row, its step
            // and the order's approval_id all hold the same value.
            string requestId = Guid.NewGuid().ToString("N");
            try
            {
                Db.Transaction((SQLiteConnection cn, SQLiteTransaction tx) =>
                {
                    // The request is inserted already approved at step 1, with submitted, finished
                    // and created times all set to now. Its action_type copies the order type, and
                    // the request number is drawn inside this same transaction.
                    Db.Exec(cn, tx,
                        "INSERT INTO approval_request(id,request_no,action_type,cert_id,reason,status,current_step,"
                     + "submitted_at,finished_at,created_at) "
                     + "VALUES(@id,@no,@act,@cert,@reason,'approved',1,@now,@now,@now)",
                        Db.P("@id", requestId), Db.P("@no", NextRequestNo(cn, tx)),
                        Db.P("@act", c.ChangeType), Db.P("@cert", c.CertId),
                        Db.P("@reason", c.Remark ?? ""), Db.P("@now", now));
                    // This single approve step is the whole approval trail recorded for the order.
                    Db.Exec(cn, tx,
                        "INSERT INTO approval_step(id,request_id,step_no,action,opinion,acted_at) "
                     + "VALUES(@id,@r,1,'approve',@op,@now)",
                        Db.P("@id", Guid.NewGuid().ToString("N")), Db.P("@r", requestId),
                        Db.P("@op", "极简流程：由 " + approverName + " 确认后转入办理"), Db.P("@now", now));
                    // The WHERE clause checks flow_status='pending' again inside the transaction.
                    // If the order has left pending since the Get above, no row is updated and
                    // the approval request and step are rolled back with it.
                    if (Db.Exec(cn, tx,
                        "UPDATE lifecycle_event SET flow_status='doing',approval_id=@a,"
                     + "approver_name=@by,approved_at=@now WHERE id=@id AND flow_status='pending'",
                        Db.P("@a", requestId), Db.P("@by", approverName), Db.P("@now", now), Db.P("@id", id)) == 0)
                        throw new InvalidOperationException("办理单已不是「待审批」");
                });
                // Logged only after the transaction returns. If the transaction threw, including
                // the no-longer-pending case, the catch below reports its message.
                LogHelper.Info("办理单审批通过：" + id + " by " + approverName);
                return true;
            }
            catch (Exception ex) { LogHelper.Error("审批失败：" + ex.Message); error = "审批失败：" + ex.Message; return false; }
        }

        /// <summary>
        /// 办理完成：把新值写回证照，落一笔账，证照状态恢复为正常。
        /// 这是办理单跟台账对账的地方。字段变更历史必须写 changeType='lifecycle'：
        /// 回滚临时校核资料时不会误删这些记录。
        /// </summary>
        public static bool Complete(string id, AppConfig cfg, out string error)
        {
            error = null;
            CertChange c = Get(id);
            // Only a status other than pending, completed or cancelled gets past these checks,
            // which in the normal flow means doing.
            if (c == null) { error = "办理单不存在"; return false; }
            // A pending order has to pass through Approve first, so every completed order has an
            // approval record.
            if (c.FlowStatus == "pending") { error = "该办理单还未审批，请先审批通过"; return false; }
            if (c.FlowStatus == "completed") { error = "该办理单已完成"; return false; }
            if (c.FlowStatus == "cancelled") { error = "该办理单已取消"; return false; }
            // The new expiry is required. The new number and issue date may be empty, and then the
            // certificate keeps its current values.
            if (string.IsNullOrEmpty(c.NewExpireDate))
            {
                error = "请先填写「新到期日期」，办理完成时要用它更新证照"; return false;
            }
            // Loaded with the config this time, and its ReminderOffsets are reused when the
            // reminder plan is rebuilt after the transaction.
            Certificate cert = CertificateService.Get(c.CertId, cfg);
            if (cert == null) { error = "证照不存在或已被删除"; return false; }

            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Example: an order with an empty new number and issue date but a filled new expiry
            // keeps the certificate's number and issue date. Only the expiry changes, so only an
            // expire_date history row is written.
            string newCertNo = string.IsNullOrEmpty(c.NewCertNo) ? cert.CertNo : c.NewCertNo.Trim();
            string newIssue  = string.IsNullOrEmpty(c.NewIssueDate) ? cert.IssueDate : c.NewIssueDate;
            // The expiry and the new number are trimmed, but the issue date is used as stored.
            string newExpire = c.NewExpireDate.Trim();

            // 记录哪些字段真的变了（只变更有差异的项，历史更干净）
            List<string[]> changes = new List<string[]>();
            // A null value on the certificate compares as empty. Each entry holds the field key,
            // the old value and the new value.
            if ((cert.CertNo ?? "") != newCertNo) changes.Add(new string[] { "cert_no", cert.CertNo ?? "", newCertNo });
            if ((cert.IssueDate ?? "") != newIssue) changes.Add(new string[] { "issue_date", cert.IssueDate ?? "", newIssue });
            if ((cert.ExpireDate ?? "") != newExpire) changes.Add(new string[] { "expire_date", cert.ExpireDate ?? "", newExpire });

            try
            {
                Db.Transaction((SQLiteConnection cn, SQLiteTransaction tx) =>
                {
                    // 1. 更新证照：到期日 + 证书编号 + 发证日期，状态自动恢复正常（续证的核心要求）
                    Db.Exec(cn, tx,
                        "UPDATE certificate SET cert_no=@no,issue_date=@issue,expire_date=@exp,"
                     + "is_perpetual=0,biz_status='active',updated_at=@now,row_version=row_version+1 WHERE id=@id",
                        Db.P("@no", newCertNo), Db.P("@issue", newIssue), Db.P("@exp", newExpire),
                        Db.P("@now", now), Db.P("@id", c.CertId));

                    // 2. 字段变更历史（挂在台账审计视图上的那一条）
                    for (int k = 0; k < changes.Count; k++)
                    {
                        // Each changed field gets its own history row, tied to the order through
                        // ref_id. changed_by falls back to the default label when no approver is
                        // set, and reason joins the type text with the remark when one exists.
                        Db.Exec(cn, tx,
                            "INSERT INTO cert_field_history(cert_id,field_key,old_value,new_value,"
                         + "change_type,changed_by,changed_at,reason,ref_id) "
                         + "VALUES(@c,@f,@o,@n,'lifecycle',@by,@now,@reason,@ref)",
                            Db.P("@c", c.CertId), Db.P("@f", changes[k][0]),
                            Db.P("@o", changes[k][1]), Db.P("@n", changes[k][2]),
                            Db.P("@by", string.IsNullOrEmpty(c.ApproverName) ? "经办人" : c.ApproverName),
                            Db.P("@now", now), Db.P("@reason", c.TypeText + "完成" + (string.IsNullOrEmpty(c.Remark) ? "" : "：" + c.Remark)),
                            Db.P("@ref", c.Id));
                    }

                    // 3. 办理单打上完成时间
                    Db.Exec(cn, tx,
                        "UPDATE lifecycle_event SET flow_status='completed',result='completed',done_at=@now,"
                     + "to_status='active',after_snapshot_json=@snap WHERE id=@id",
                        Db.P("@now", now), Db.P("@snap", Snapshot(newCertNo, newIssue, newExpire)),
                        Db.P("@id", c.Id));

                    // 办理完成后，那条「换证」待处理要收掉，否则会一直悬着
                    Db.Exec(cn, tx,
                        "UPDATE todo_item SET status='done',action='finish_renewal',handled_at=@now,handled_by=@by "
                      + "WHERE cert_id=@c AND status IN ('unread','read','processing')",
                        Db.P("@now", now), Db.P("@by", string.IsNullOrEmpty(c.ApproverName) ? "经办人" : c.ApproverName), Db.P("@c", c.CertId));
                });

                // 4. 提醒节点要按新到期日重排（事务外做，它自带事务）
                try { ReminderEngine.RebuildPlan(c.CertId, newExpire, false, cfg, cert.ReminderOffsets); }
                catch (Exception exR) { LogHelper.Warn("换证后重建提醒失败：" + exR.Message); }

                // By this point the certificate update is committed even if the reminder rebuild
                // failed, because that failure is only warned about. cert.ExpireDate still holds
                // the value read before the update, so the log shows the old and new expiry side
                // by side.
                LogHelper.Info("办理完成：" + id + "，证照 " + c.CertId + " 到期日 " + cert.ExpireDate + " → " + newExpire);
                return true;
            }
            catch (Exception ex) { LogHelper.Error("办理完成失败：" + ex.Message); error = "办理完成失败：" + ex.Message; return false; }
        }

        /// <summary>取消办理单。已完成的不能取消（账已经落了）。</summary>
        public static bool Cancel(string id, string reason, out string error)
        {
            error = null;
            CertChange c = Get(id);
            // Both pending and doing orders can be cancelled. Nothing is written back to the
            // certificate, and no approval record is touched.
            if (c == null) { error = "办理单不存在"; return false; }
            if (c.FlowStatus == "completed") { error = "已完成的办理单不能取消"; return false; }
            if (c.FlowStatus == "cancelled") { error = "该办理单已取消"; return false; }

            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            try
            {
                // Example: remark "A" with reason " late " becomes "A；取消原因：late". A blank reason
                // leaves the remark unchanged.
                string remark = c.Remark ?? "";
                if (!string.IsNullOrWhiteSpace(reason)) remark = (remark.Length > 0 ? remark + "；" : "") + "取消原因：" + reason.Trim();
                // done_at is set to the cancel time as well, so only flow_status or result tells a
                // cancelled order from a completed one.
                Db.Execute("UPDATE lifecycle_event SET flow_status='cancelled',result='cancelled',done_at=@now,remark=@r WHERE id=@id",
                    Db.P("@now", now), Db.P("@r", remark), Db.P("@id", id));
                LogHelper.Info("办理单取消：" + id);
                return true;
            }
            catch (Exception ex) { LogHelper.Error("取消失败：" + ex.Message); error = "取消失败：" + ex.Message; return false; }
        }

        /// <summary>
        /// Numbers requests per day as SP plus yyyyMMdd, a hyphen and a four-digit sequence. If
        /// three requests already carry today's prefix, the next is SP&lt;yyyyMMdd&gt;-0004. The
        /// count runs on the caller's connection and transaction, so it sees rows that transaction
        /// has already written. Past 9999, D4 simply yields more digits.
        /// </summary>
        private static string NextRequestNo(SQLiteConnection cn, SQLiteTransaction tx)
        {
            string d = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            object o = Db.ExecScalar(cn, tx, "SELECT COUNT(1) FROM approval_request WHERE request_no LIKE @p", Db.P("@p", "SP" + d + "%"));
            // A null or DBNull count is treated as zero.
            int n = (o == null || o is DBNull) ? 0 : Convert.ToInt32(o);
            return "SP" + d + "-" + (n + 1).ToString("D4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a flat JSON object by hand with three string fields. Null or empty values become
        /// "".
        /// </summary>
        private static string Snapshot(string certNo, string issueDate, string expireDate)
        {
            return "{\"cert_no\":\"" + Json(certNo) + "\",\"issue_date\":\"" + Json(issueDate)
                 + "\",\"expire_date\":\"" + Json(expireDate) + "\"}";
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order, the backslash
        /// added for a quote would be doubled again. Example: a"b becomes a\"b.
        /// </summary>
        private static string Json(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Turns null and DBNull into "" so Map never stores null strings.
        /// </summary>
        private static string S(object v) { return (v == null || v is DBNull) ? "" : Convert.ToString(v); }

        /// <summary>
        /// Relies on the column aliases in SelectSql, where most text columns are already wrapped
        /// in IFNULL to ''. Amount and is_perpetual get a DBNull fallback of zero as well.
        /// </summary>
        private static CertChange Map(DataRow r)
        {
            CertChange c = new CertChange();
            c.Id = S(r["id"]);
            c.CertId = S(r["cert_id"]);
            c.ChangeType = S(r["event_type"]);
            c.FlowStatus = S(r["flow_status"]);
            c.ApplyDate = S(r["event_date"]);
            c.ExpectDate = S(r["expect_date"]);
            c.PrevCertNo = S(r["prev_cert_no"]);
            c.PrevExpireDate = S(r["prev_expire_date"]);
            c.NewCertNo = S(r["new_cert_no"]);
            c.NewIssueDate = S(r["new_issue_date"]);
            c.NewExpireDate = S(r["new_expire_date"]);
            c.ApproverName = S(r["approver_name"]);
            c.ApprovedAt = S(r["approved_at"]);
            c.DoneAt = S(r["done_at"]);
            // The amount is read as a 64-bit integer. A DBNull amount maps to 0.
            c.Amount = Convert.ToInt64(r["amount"] is DBNull ? 0 : r["amount"]);
            c.Remark = S(r["remark"]);
            c.CreatedAt = S(r["created_at"]);
            c.CertName = S(r["cert_name"]);
            c.CertNo = S(r["cert_no"]);
            c.SubjectName = S(r["subject_name"]);
            c.OrgName = S(r["org_name"]);
            c.OwnerName = S(r["owner_name"]);
            c.CurrentExpire = S(r["current_expire"]);
            // Any nonzero is_perpetual value maps to true.
            c.IsPerpetual = Convert.ToInt32(r["is_perpetual"] is DBNull ? 0 : r["is_perpetual"]) != 0;
            return c;
        }
    }
}
