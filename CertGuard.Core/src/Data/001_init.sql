-- 无忧证照管理系统 建库脚本（schema_version 1）
-- 外键不在库里声明：删除路径（回收站彻底删除、演示数据清除、自检清理）按业务顺序删除。

CREATE TABLE schema_version (version INTEGER NOT NULL PRIMARY KEY, applied_at TEXT);

-- ===== 组织与用户 =====
CREATE TABLE org_node (id TEXT PRIMARY KEY, parent_id TEXT, code TEXT, name TEXT NOT NULL, node_type TEXT, sort_no INTEGER DEFAULT 0, status TEXT DEFAULT 'active', created_at TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE sys_user (id TEXT PRIMARY KEY, login_name TEXT, display_name TEXT, phone TEXT, org_id TEXT, status TEXT DEFAULT 'active', created_at TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE sys_role (id TEXT PRIMARY KEY, code TEXT, name TEXT, created_at TEXT);
CREATE TABLE sys_user_role (id TEXT PRIMARY KEY, user_id TEXT, role_id TEXT);
CREATE TABLE sys_permission (id TEXT PRIMARY KEY, code TEXT, name TEXT);
CREATE TABLE sys_role_permission (id TEXT PRIMARY KEY, role_id TEXT, permission_id TEXT);
CREATE TABLE sys_setting (setting_key TEXT PRIMARY KEY, setting_value TEXT, updated_at TEXT);
CREATE TABLE sys_dict (id TEXT PRIMARY KEY, dict_type TEXT, code TEXT, name TEXT, sort_no INTEGER DEFAULT 0);

-- ===== 证照主数据 =====
CREATE TABLE cert_subject (id TEXT PRIMARY KEY, code TEXT, name TEXT NOT NULL, subject_type TEXT, credit_code TEXT, status TEXT DEFAULT 'active', created_at TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE cert_category (id TEXT PRIMARY KEY, parent_id TEXT, code TEXT, name TEXT NOT NULL, sort_no INTEGER DEFAULT 0, status TEXT DEFAULT 'active', created_at TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE certificate (
  id TEXT PRIMARY KEY, internal_no TEXT, name TEXT NOT NULL, cert_no TEXT,
  subject_id TEXT, category_id TEXT, org_id TEXT, owner_user_id TEXT, owner_phone TEXT,
  issuing_authority TEXT, issue_date TEXT, expire_date TEXT,
  is_perpetual INTEGER NOT NULL DEFAULT 0, need_annual_review INTEGER NOT NULL DEFAULT 0, next_annual_date TEXT,
  biz_status TEXT NOT NULL DEFAULT 'active', importance TEXT NOT NULL DEFAULT 'normal', keep_location TEXT,
  cost_amount INTEGER, remark TEXT, reminder_offsets TEXT, source TEXT DEFAULT 'manual',
  row_version INTEGER NOT NULL DEFAULT 0, created_at TEXT, updated_at TEXT,
  is_deleted INTEGER NOT NULL DEFAULT 0, deleted_at TEXT);
CREATE INDEX ix_certificate_expire ON certificate(expire_date);
CREATE TABLE cert_field_history (id INTEGER PRIMARY KEY AUTOINCREMENT, cert_id TEXT, field_key TEXT, old_value TEXT, new_value TEXT, change_type TEXT, changed_by TEXT, changed_at TEXT, reason TEXT, ref_id TEXT);
CREATE TABLE cert_tag (id TEXT PRIMARY KEY, name TEXT, color TEXT);
CREATE TABLE cert_tag_link (id TEXT PRIMARY KEY, cert_id TEXT, tag_id TEXT);
CREATE TABLE cert_custom_field (id TEXT PRIMARY KEY, cert_id TEXT, field_key TEXT, field_value TEXT);
CREATE TABLE cert_annual_review (id TEXT PRIMARY KEY, cert_id TEXT, review_date TEXT, result TEXT, remark TEXT, created_at TEXT);
CREATE TABLE cert_borrow (id TEXT PRIMARY KEY, cert_id TEXT, borrower TEXT, borrowed_at TEXT, returned_at TEXT, remark TEXT);
CREATE TABLE number_rule (id TEXT PRIMARY KEY, code TEXT NOT NULL UNIQUE, name TEXT, prefix TEXT, current_period TEXT, current_serial INTEGER NOT NULL DEFAULT 0);

-- ===== 附件（内容寻址） =====
CREATE TABLE attachment_blob (content_hash TEXT PRIMARY KEY, storage_path TEXT NOT NULL, file_size INTEGER NOT NULL DEFAULT 0, ref_count INTEGER NOT NULL DEFAULT 0, created_at TEXT);
CREATE TABLE cert_attachment (id TEXT PRIMARY KEY, cert_id TEXT NOT NULL, content_hash TEXT NOT NULL, file_name TEXT, file_ext TEXT, file_size INTEGER NOT NULL DEFAULT 0, attachment_type TEXT DEFAULT 'other', is_current INTEGER NOT NULL DEFAULT 1, is_deleted INTEGER NOT NULL DEFAULT 0, uploaded_at TEXT);
CREATE INDEX ix_cert_attachment_cert ON cert_attachment(cert_id);

-- ===== 提醒规则、计划、任务、待办 =====
CREATE TABLE reminder_rule_template (id TEXT PRIMARY KEY, name TEXT, offsets TEXT, is_default INTEGER NOT NULL DEFAULT 0, created_at TEXT);
CREATE TABLE reminder_plan (id TEXT PRIMARY KEY, cert_id TEXT NOT NULL, date_type TEXT NOT NULL, source_date TEXT, rule_source TEXT, enabled INTEGER NOT NULL DEFAULT 1, created_at TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE reminder_node (id TEXT PRIMARY KEY, plan_id TEXT NOT NULL, node_code TEXT, offset_days INTEGER NOT NULL, day_basis TEXT, fire_time TEXT, channels_json TEXT, receivers_json TEXT, need_ack INTEGER DEFAULT 0, allow_upgrade INTEGER DEFAULT 0, sort_no INTEGER DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, repeat_mode TEXT, max_repeat INTEGER);
CREATE TABLE reminder_task (id TEXT PRIMARY KEY, cert_id TEXT NOT NULL, plan_id TEXT, node_id TEXT, date_type TEXT NOT NULL, plan_fire_date TEXT NOT NULL, business_date TEXT NOT NULL, remain_days INTEGER NOT NULL DEFAULT 0, risk_level TEXT, status TEXT, is_makeup INTEGER NOT NULL DEFAULT 0, created_at TEXT,
  UNIQUE (cert_id, date_type, business_date, plan_fire_date));
CREATE TABLE todo_item (id TEXT PRIMARY KEY, task_id TEXT, cert_id TEXT, title TEXT, date_type TEXT, business_date TEXT, remain_days INTEGER NOT NULL DEFAULT 0, risk_level TEXT, status TEXT NOT NULL DEFAULT 'unread', action TEXT, handle_note TEXT, handled_by TEXT, handled_at TEXT, read_at TEXT, closed_at TEXT, created_at TEXT);
CREATE TABLE delivery_log (id INTEGER PRIMARY KEY AUTOINCREMENT, task_id TEXT, channel TEXT, result TEXT, message_digest TEXT, sent_at TEXT);
CREATE TABLE reminder_silence (id TEXT PRIMARY KEY, scope_type TEXT, scope_id TEXT, from_at TEXT NOT NULL, to_at TEXT NOT NULL, reason TEXT, created_at TEXT);
CREATE TABLE reminder_escalation (id TEXT PRIMARY KEY, task_id TEXT, level INTEGER, escalated_at TEXT);
CREATE TABLE notify_channel (id TEXT PRIMARY KEY, code TEXT, name TEXT, enabled INTEGER NOT NULL DEFAULT 1);
CREATE TABLE holiday_calendar (day TEXT PRIMARY KEY, is_workday INTEGER NOT NULL DEFAULT 0, name TEXT);
CREATE TABLE scheduler_state (state_key TEXT PRIMARY KEY, state_value TEXT, updated_at TEXT);

-- ===== 换证 / 变更 / 审批 =====
CREATE TABLE lifecycle_event (id TEXT PRIMARY KEY, cert_id TEXT NOT NULL, event_type TEXT NOT NULL, event_date TEXT, result TEXT,
  flow_status TEXT NOT NULL DEFAULT 'pending', expect_date TEXT, prev_cert_no TEXT, prev_expire_date TEXT,
  new_cert_no TEXT, new_issue_date TEXT, new_expire_date TEXT, approver_name TEXT, approved_at TEXT, done_at TEXT,
  amount INTEGER, remark TEXT, to_status TEXT, approval_id TEXT, before_snapshot_json TEXT, after_snapshot_json TEXT, created_at TEXT);
CREATE TABLE approval_request (id TEXT PRIMARY KEY, request_no TEXT, action_type TEXT, cert_id TEXT, reason TEXT, status TEXT, current_step INTEGER, submitted_at TEXT, finished_at TEXT, created_at TEXT);
CREATE TABLE approval_step (id TEXT PRIMARY KEY, request_id TEXT, step_no INTEGER, action TEXT, opinion TEXT, acted_at TEXT);
CREATE TABLE enable_request (id TEXT PRIMARY KEY, cert_id TEXT, reason TEXT, status TEXT, created_at TEXT);

-- ===== 导入、导出、打印、体检、备份、审计 =====
CREATE TABLE import_batch (id TEXT PRIMARY KEY, file_name TEXT, total_rows INTEGER, ok_rows INTEGER, fail_rows INTEGER, created_at TEXT);
CREATE TABLE import_error (id TEXT PRIMARY KEY, batch_id TEXT, row_no INTEGER, reason TEXT);
CREATE TABLE export_record (id TEXT PRIMARY KEY, file_name TEXT, row_count INTEGER, created_at TEXT);
CREATE TABLE print_record (id TEXT PRIMARY KEY, title TEXT, group_by TEXT, row_count INTEGER, file_path TEXT, created_at TEXT);
CREATE TABLE health_report (id TEXT PRIMARY KEY, score INTEGER, issue_count INTEGER, created_at TEXT);
CREATE TABLE health_issue (id TEXT PRIMARY KEY, report_id TEXT, cert_id TEXT, category TEXT, severity TEXT, detail TEXT);
CREATE TABLE backup_record (id TEXT PRIMARY KEY, tag TEXT, backup_dir TEXT, db_sha256 TEXT, created_at TEXT);
CREATE TABLE restore_record (id TEXT PRIMARY KEY, backup_dir TEXT, restored_at TEXT);
CREATE TABLE audit_log (id INTEGER PRIMARY KEY AUTOINCREMENT, actor TEXT, action TEXT, target_type TEXT, target_id TEXT, detail TEXT, created_at TEXT);
CREATE TABLE operation_log (id INTEGER PRIMARY KEY AUTOINCREMENT, module TEXT, action TEXT, detail TEXT, created_at TEXT);
CREATE TABLE plugin_registry (id TEXT PRIMARY KEY, name TEXT, enabled INTEGER NOT NULL DEFAULT 1, installed_at TEXT);
CREATE TABLE license_state (id TEXT PRIMARY KEY, state_value TEXT, updated_at TEXT);

-- ===== 初始数据 =====
INSERT INTO schema_version(version, applied_at) VALUES (1, datetime('now','localtime'));
INSERT INTO cert_category(id, parent_id, code, name, sort_no, status, created_at) VALUES ('cat_root', NULL, 'cat_root', '全部分类', 0, 'active', datetime('now','localtime'));
INSERT INTO reminder_rule_template(id, name, offsets, is_default, created_at) VALUES ('rt_default', '默认提醒方案', '365,180,90,30,15,7,3,1', 1, datetime('now','localtime'));
INSERT INTO number_rule(id, code, name, prefix, current_period, current_serial) VALUES ('nr_cert_internal', 'CERT_INTERNAL', '证照内部编号', 'ZL', NULL, 0);
