namespace CertGuard.Core.Services
{
    /// <summary>一次提醒检查里最新生成的那条待办（托盘气泡与右下角弹窗用）。</summary>
    public sealed class ReminderHit
    {
        public string CertId { get; set; }
        public string CertName { get; set; }
        public string InternalNo { get; set; }
        public string Title { get; set; }
        public string RiskLevel { get; set; }
        public int RemainDays { get; set; }
        /// <summary>
        /// This is true when the fire date was before the day of the check, meaning a made-up task.
        /// </summary>
        public bool IsMakeup { get; set; }
        /// <summary>本次检查共生成的待办条数。</summary>
        public int Total { get; set; }
    }
}
