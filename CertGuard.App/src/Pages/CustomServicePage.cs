/*
 * An informational page about custom software services, laid out in two equal columns: a banner, a
 * service list and process steps on the left, and contact details and a read-only requirement
 * template on the right. The text is fixed at construction. Two buttons put the contact details or
 * the template on the clipboard and show a toast, or a message box if the clipboard call throws.
 * ReapplyTheme tints the banner badges again, because their color is otherwise set only once, when
 * they are created.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CertGuard.Core.Data;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    /// <summary>软件定制服务页：服务介绍、服务范围与需求模板（8.0-⑭）。</summary>
    public sealed class CustomServicePage : ShellPage
    {
        /// <summary>
        /// Runs the base theming first, then recolors the badges. The null check skips array slots
        /// the constructor has not filled yet.
        /// </summary>
        public override void ReapplyTheme()
        {
            base.ReapplyTheme();
            // 横幅标签重新套用当前主题强调色
            for (int i = 0; i < _bannerTags.Length; i++)
                if (_bannerTags[i] != null) _bannerTags[i].BadgeColor = UITheme.Current.Accent;
        }

        private readonly SkinCard _cardBanner = MkCard();
        private readonly SkinLabel _lblBannerTitle = MkLabel("软件定制服务", SkinLabelStyle.TitleStrong);
        private readonly SkinLabel _lblBannerSub = MkLabel(string.Empty, SkinLabelStyle.BodyHint);
        /// <summary>
        /// One badge per BannerTagText entry. The constructor loops over this array's length and
        /// indexes the text array with it, so both arrays must stay the same length.
        /// </summary>
        private readonly SkinBadge[] _bannerTags = new SkinBadge[4];
        private static readonly string[] BannerTagText = new string[] { "桌面软件定制", "行业台账系统", "数据迁移 / 导入", "安装包与在线升级" };

        private readonly SkinCard _cardServices = MkCard();
        private readonly SkinLabel _lblServicesTitle = MkLabel("我们能为您做什么", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblServicesBody = MkLabel(string.Empty, SkinLabelStyle.BodyHint);

        private readonly SkinCard _cardProcess = MkCard();
        private readonly SkinLabel _lblProcessTitle = MkLabel("合作流程", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblProcessBody = MkLabel(string.Empty, SkinLabelStyle.BodyHint);

        private readonly SkinCard _cardContact = MkCard();
        private readonly SkinLabel _lblContactTitle = MkLabel("联系作者", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblWechat = MkLabel(string.Empty, SkinLabelStyle.Body);
        private readonly SkinLabel _lblQQ = MkLabel(string.Empty, SkinLabelStyle.Body);
        private readonly SkinButton _btnCopyContact = MkButton("复制联系方式", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinLabel _lblContactHint = MkLabel("工作日 9:00–21:00 在线，欢迎先聊需求再报价。", SkinLabelStyle.Hint);

        private readonly SkinCard _cardTemplate = MkCard();
        private readonly SkinLabel _lblTemplateTitle = MkLabel("需求模板（复制后填写，发给作者）", SkinLabelStyle.SectionTitle);
        private readonly SkinTextBox _txtTemplate = MkText(string.Empty);
        private readonly SkinButton _btnCopyTemplate = MkButton("复制需求模板");

        public CustomServicePage()
        {
            Controls.Add(_cardBanner);
            _cardBanner.Highlight = true;
            _cardBanner.Controls.Add(_lblBannerTitle);
            _cardBanner.Controls.Add(_lblBannerSub);
            _lblBannerTitle.Style = SkinLabelStyle.TitleStrong;
            _lblBannerSub.TextAlign = ContentAlignment.TopLeft;
            // AutoSize is off so that LayoutPage can size each badge from its measured text.
            for (int i = 0; i < _bannerTags.Length; i++)
            {
                SkinBadge b = new SkinBadge();
                b.AutoSize = false;
                b.Text = BannerTagText[i];
                b.BadgeColor = UITheme.Current.Accent;
                _cardBanner.Controls.Add(b);
                _bannerTags[i] = b;
            }
            _lblBannerSub.Text = "专注行业台账与桌面工具定制开发，一对一交付：从需求梳理、原型确认到源码与安装包交付全程负责。";

            Controls.Add(_cardServices);
            _cardServices.Controls.Add(_lblServicesTitle);
            _cardServices.Controls.Add(_lblServicesBody);
            _lblServicesBody.TextAlign = ContentAlignment.TopLeft;
            _lblServicesBody.Text = "· Windows 桌面软件（WinForms / .NET）：台账管理、到期提醒、报表打印、设备对接\r\n"
                + "· 行业证照 / 资质 / 合同类管理系统：多级提醒、审批留痕、权限与审计\r\n"
                + "· 数据工具：Excel / CSV 批量导入导出、数据清洗、跨系统同步\r\n"
                + "· 办公自动化：批量打印、文件归档、定时任务、消息推送\r\n"
                + "· 现有软件改造：界面美化（可套用本软件的皮肤体系）、功能扩展、性能优化\r\n"
                + "· 打包上架：安装包制作、在线升级、授权注册与防拷贝";

            Controls.Add(_cardProcess);
            _cardProcess.Controls.Add(_lblProcessTitle);
            _cardProcess.Controls.Add(_lblProcessBody);
            _lblProcessBody.TextAlign = ContentAlignment.TopLeft;
            _lblProcessBody.Text = "1. 提交需求模板（点右侧「复制需求模板」按钮）\r\n"
                + "2. 沟通确认功能范围、运行平台、工期与预算\r\n"
                + "3. 开发并分阶段演示，随时调整\r\n"
                + "4. 交付源码 / 安装包，附使用说明与售后支持\r\n"
                + "5. 后续可代做数据迁移、旧系统台账导入与人员培训";

            Controls.Add(_cardContact);
            _cardContact.Controls.Add(_lblContactTitle);
            _cardContact.Controls.Add(_lblWechat);
            _cardContact.Controls.Add(_lblQQ);
            _cardContact.Controls.Add(_btnCopyContact);
            _cardContact.Controls.Add(_lblContactHint);
            _lblWechat.Text = "微信：demo-vendor";
            _lblQQ.Text = "QQ：100001\u3000电话：010-00000000";

            Controls.Add(_cardTemplate);
            _cardTemplate.Controls.Add(_lblTemplateTitle);
            _cardTemplate.Controls.Add(_txtTemplate);
            _cardTemplate.Controls.Add(_btnCopyTemplate);
            // The box is read-only so the template can be read and selected but not edited here;
            // the copy button copies its own literal, not this box.
            _txtTemplate.Multiline = true;
            _txtTemplate.ReadOnly = true;
            _txtTemplate.Text = "【软件定制需求】\r\n"
                + "1. 行业和使用场景：\r\n"
                + "2. 需要实现的主要功能：\r\n"
                + "3. 运行平台（Windows / Web / 手机 / 小程序 / 其他）：\r\n"
                + "4. 是否已有原型、图文档或参考软件：\r\n"
                + "5. 期望完成时间：\r\n"
                + "6. 大致预算范围：\r\n"
                + "补充说明：\r\n"
                + "（填好后发给作者：微信 demo-vendor / QQ 100001）";
            // The copied text has one more line than the labels show, so the clipboard and the
            // labels can differ.
            _btnCopyContact.Click += delegate
            {
                try
                {
                    // Clipboard.SetText throws when the clipboard cannot be opened or set. The
                    // catch turns that into a message box instead of an unhandled exception.
                    Clipboard.SetText("微信：demo-vendor" + Environment.NewLine + "QQ：100001"
                        + Environment.NewLine + "电话：010-00000000" + Environment.NewLine + "官网：www.vendor.example");
                    SkinToast.Show(FindForm(), "联系方式已复制到剪贴板");
                }
                catch (Exception ex) { SkinMessageBox.Show("复制失败：" + ex.Message); }
            };
            _btnCopyTemplate.Click += delegate
            {
                try
                {
                    // This literal duplicates _txtTemplate.Text word for word; a change to one
                    // needs the same change to the other.
                    Clipboard.SetText("【软件定制需求】\r\n"
                        + "1. 行业和使用场景：\r\n"
                        + "2. 需要实现的主要功能：\r\n"
                        + "3. 运行平台（Windows / Web / 手机 / 小程序 / 其他）：\r\n"
                        + "4. 是否已有原型、图文档或参考软件：\r\n"
                        + "5. 期望完成时间：\r\n"
                        + "6. 大致预算范围：\r\n"
                        + "补充说明：\r\n"
                        + "（填好后发给作者：微信 demo-vendor / QQ 100001）");
                    SkinToast.Show(FindForm(), "需求模板已复制，填写后发给作者即可");
                }
                catch (Exception ex) { SkinMessageBox.Show("复制失败：" + ex.Message); }
            };
        }

        protected override void LayoutPage(int w, int h)
        {
            // Each column is half of (w-12). For w=1000, leftW=494, the right column starts at 522
            // and ends at 1016.
            int leftW = (w - 12) / 2;             // 左列：横幅 + 服务 + 流程
            int rightX = 16 + leftW + 12;         // 右列：联系 + 需求模板

            // The banner takes 26% of (h-24), clamped to 150–200. Services take 45% of the rest,
            // clamped to 150–260, and process gets the remainder. For h=700: bannerH=175,
            // restH=501, serviceH=225, processH=276, and the process card ends at 440+276=716.
            int bannerH = Math.Max(150, Math.Min(200, (h - 24) * 26 / 100));
            int restH = h - bannerH - 24;
            int serviceH = Math.Max(150, Math.Min(260, restH * 45 / 100));
            int processH = restH - serviceH;

            int colY1 = 16 + bannerH + 12;
            int colY2 = colY1 + serviceH + 12;

            // 左列
            Place(_cardBanner, 16, 16, leftW, bannerH);
            // Treats title, subtitle and tag row as one 132 px block centered in the banner. Tags
            // show only if the block fits with 8 px to spare. At bannerH=175, textY=21 and
            // 153≤167, so they show; at 150, textY=16 and 148>142, so they hide.
            int contentH = 132;
            int textY = Math.Max(16, (bannerH - contentH) / 2);
            Place(_lblBannerTitle, 20, textY, leftW - 40, 34);
            Place(_lblBannerSub, 20, textY + 42, leftW - 40, 52);
            int tagRowY = textY + 42 + 52 + 6;
            int tagX = 20;
            bool tagsVisible = textY + contentH <= bannerH - 8;
            for (int i = 0; i < _bannerTags.Length; i++)
            {
                _bannerTags[i].Visible = tagsVisible;
                if (!tagsVisible) continue;
                // Each badge is its text width plus 20. A badge that would pass leftW-20 is
                // hidden, and the loop goes on, so a later, narrower badge can still appear.
                int tw = TextRenderer.MeasureText(_bannerTags[i].Text, _bannerTags[i].Font).Width + 20;
                if (tagX + tw > leftW - 20) { _bannerTags[i].Visible = false; continue; }
                Place(_bannerTags[i], tagX, tagRowY, tw, 24);
                tagX += tw + 8;
            }

            Place(_cardServices, 16, colY1, leftW, serviceH);
            Place(_lblServicesTitle, 16, 14, leftW - 32, 26);
            Place(_lblServicesBody, 16, 48, leftW - 32, serviceH - 62);

            Place(_cardProcess, 16, colY2, leftW, processH);
            Place(_lblProcessTitle, 16, 14, leftW - 32, 26);
            Place(_lblProcessBody, 16, 48, leftW - 32, processH - 62);

            // 右列
            int contactH = Math.Max(180, Math.Min(240, h * 28 / 100));
            // The contact card is 28% of h, clamped to 180–240, and the template card fills the
            // rest. For h=700: contactH=196, tmplTop=224, templateH=492, ending at 716 like the
            // left column.
            int templateH = h - contactH - 12;
            int tmplTop = 16 + contactH + 12;

            Place(_cardContact, rightX, 16, leftW, contactH);
            Place(_lblContactTitle, 16, 14, leftW - 32, 26);
            Place(_lblWechat, 16, 52, leftW - 32, 26);
            Place(_lblQQ, 16, 84, leftW - 32, 26);
            Place(_btnCopyContact, 16, contactH - 56, 138, 34);
            // The hint starts just past the 138 px copy button and is hidden when narrower than
            // 140 px.
            int hintW = leftW - 16 - 162;
            Place(_lblContactHint, 162, contactH - 56, hintW > 0 ? hintW : 0, 34);
            _lblContactHint.Visible = hintW >= 140;

            Place(_cardTemplate, rightX, tmplTop, leftW, templateH);
            Place(_lblTemplateTitle, 16, 14, leftW - 32, 26);
            // The box stops 56 px above the card bottom, leaving room for the copy button at
            // templateH-52.
            Place(_txtTemplate, 16, 48, leftW - 32, templateH - 48 - 56);
            Place(_btnCopyTemplate, 16, templateH - 52, 138, 34);
        }
    }
}
