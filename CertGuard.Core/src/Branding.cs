/*
 * Holds the product's identity, contact details, service endpoints and local naming strings as
 * compile-time constants, with no mutable state. Its one computed member, ContactText, joins the
 * contact constants into a multi-line block at each read. RequirementTemplate embeds the same
 * WeChat and QQ constants, so editing those constants changes both outputs. Because these are
 * const fields, other assemblies that read them keep the old values until they are rebuilt.
 */
using System;

namespace CertGuard.Core
{
    public static class Branding
    {
        public const string SoftCode = "Z03";
        public const string SoftName = "无忧证照管理系统";
        public const string SoftEnglish = "CertGuard";
        public const string CurrentVersion = "1.0.5";
        public const int SoftId = 49;
        public const int TrialDays = 15;

        public const string Slogan = "证照全生命周期管理平台";
        public const string ShortDesc = "本地单机 · 台账 · 到期提醒 · 可审计 · 可恢复";
        public const string Description = "无忧证照管理系统 —— 把分散的证照、附件、责任人、年审与换证节点"
                                        + "统一管理起来，用可靠、可追溯、可升级的提醒把「到期风险」变成"
                                        + "「可闭环的待办」，并保证数据在重装、换机、误删、损坏时都能找回来。"
                                        + "数据 100% 保存在本机。";

        public const string Author = "李明远";
        public const string Vendor = "星河软件工作室";
        public const string Publisher = "星河软件工作室";
        public const string Website = "http://www.certvendor.example";
        public const string WebsiteSecure = "https://www.certvendor.example";
        public const string WebsiteDisplay = "www.certvendor.example";
        public const string BackupWebsite = "http://www.backupvendor.example";
        public const string QQ = "10000001";
        public const string WeChat = "examplesoft";
        public const string Phone = "13800000000";
        public const string Copyright = "Copyright (c) 2026 星河软件工作室";

        /// <summary>
        /// Rebuilt on every get; it has four lines in the order WeChat, QQ, phone and website, with
        /// no trailing newline.
        /// </summary>
        public static string ContactText
        {
            get
            {
                // Environment.NewLine is allowed here because a property body runs at run time; a
                // const field such as RequirementTemplate below cannot use it.
                return "微信：" + WeChat + Environment.NewLine +
                       "QQ：" + QQ + Environment.NewLine +
                       "电话：" + Phone + Environment.NewLine +
                       "官网：" + Website;
            }
        }

        public const string UsageUrl = "http://www.certvendor.example/dt/countsoftinfo";
        public const string UpdateUrl = "http://www.certvendor.example/dt/softupdate/check";
        public const string RegisterUrl = "http://www.certvendor.example/dt/getsoftkey";

        public const string AppCenterRoot = "https://www.certvendor.example";
        public const string AppCenterListApi = "https://www.certvendor.example/soft/blog/api/resource/list";
        public const string AppCenterDetailPrefix = "https://www.certvendor.example/soft/blog/resource/";

        /// <summary>
        /// The line breaks are hard-coded as "\r\n" because the whole concatenation must be a
        /// constant expression, and only literals and other consts may appear in it.
        /// </summary>
        public const string RequirementTemplate =
            "【软件定制需求】" + "\r\n" +
            "1. 行业和使用场景：" + "\r\n" +
            "2. 需要实现的主要功能：" + "\r\n" +
            "3. 运行平台（Windows / Web / 手机 / 小程序 / 其他）：" + "\r\n" +
            "4. 是否已有原型、图文档或参考软件：" + "\r\n" +
            "5. 期望完成时间：" + "\r\n" +
            "6. 大致预算范围：" + "\r\n" +
            "补充说明：" + "\r\n" +
            "（填好后发给作者：微信 " + WeChat + " / QQ " + QQ + "）";

        public const string MutexName = "Z03-CertGuard-SingleInstance-2026";
        /// <summary>
        /// RunValueName and ConfigFolderName use the localized product name, while DataFolderName
        /// uses the English one, so renaming one does not move the others.
        /// </summary>
        public const string RunValueName = "无忧证照管理系统";
        public const string ConfigFolderName = "无忧证照管理系统";
        public const string DataFolderName = "CertGuard";
    }
}
