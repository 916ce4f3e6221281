/*
 * Tests DeskUi's themed controls on their own: when the combo box, toggle and text box raise
 * events, selection and scrolling in the data list, icon drawing, and keyboard behaviour of the
 * danger confirmation box. Protected members such as OnClick, OnKeyDown, OnPaint and
 * ProcessDialogKey are called through reflection to simulate input and painting. The danger box is
 * modal, so a WinForms timer reaches it from inside its message loop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DeskUi;
using Xunit;

namespace CertGuard.Tests
{
    public class DeskUiTests
    {
        [Fact]
        public void ComboRaisesOnlyOnRealIndexChanges()
        {
            var c = new SkinComboBox();
            int raised = 0;
            c.SelectedIndexChanged += delegate { raised++; };
            // AddRange must take both an array and a list. Adding items leaves nothing selected.
            c.Items.AddRange(new[] { "全部", "甲" });
            c.Items.AddRange(new System.Collections.Generic.List<string> { "乙" });
            Assert.Null(c.SelectedItem);
            c.SelectedIndex = 2;
            Assert.Equal("乙", c.SelectedItem);
            // Setting the same index again must not raise.
            c.SelectedIndex = 2;
            Assert.Equal(1, raised);
            // Refilling the list (as the calendar's department filter does) must not raise again.
            c.Items.Clear();
            Assert.Null(c.SelectedItem);
            c.Items.AddRange(new[] { "全部", "甲", "乙" });
            // After the refill, neither Clear nor reselecting 乙 may raise. Only the explicit -1
            // below counts as the second change.
            c.SelectedIndex = c.Items.IndexOf("乙");
            Assert.Equal(1, raised);
            c.SelectedIndex = -1;
            Assert.Equal(2, raised);
            Assert.Null(c.SelectedItem);
        }

        [Fact]
        public void ToggleRaisesOnCodeSetAndClick()
        {
            var t = new SkinToggleSwitch();
            int raised = 0;
            t.CheckedChanged += delegate { raised++; };
            t.Checked = true;
            // Setting the same value again must not raise. A simulated click must flip the state
            // and raise.
            t.Checked = true;
            Assert.Equal(1, raised);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { EventArgs.Empty });
            Assert.False(t.Checked);
            Assert.Equal(2, raised);
        }

        [Fact]
        public void TextBoxForwardsTextAndKeyDownFromInnerBox()
        {
            var box = new SkinTextBox { Placeholder = "搜索" };
            // The inner edit box is the only TextBoxBase child.
            var inner = box.Controls.OfType<TextBoxBase>().Single();
            int changed = 0;
            box.TextChanged += delegate { changed++; };
            box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) e.SuppressKeyPress = true; };
            // Typing into the inner box must update the outer Text and raise the outer TextChanged
            // exactly once.
            inner.Text = "营业执照";
            Assert.Equal("营业执照", box.Text);
            Assert.Equal(1, changed);
            box.Text = "";
            Assert.Equal("", inner.Text);
            var args = new KeyEventArgs(Keys.Return);
            // KeyDown on the inner box must reach the outer handler, which sets SuppressKeyPress
            // on the same args object.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(inner, new object[] { args });
            Assert.True(args.SuppressKeyPress);
        }

        [Fact]
        public void DataListKeepsSelectionAndHeaderWhenRowsMove()
        {
            using (var form = new Form { Width = 300, Height = 200 })
            {
                var list = new SkinDataList { Dock = DockStyle.Fill };
                list.Columns.Add(new SkinDataColumn { Text = "名称" });
                form.Controls.Add(list);
                for (int i = 0; i < 20; i++) list.Add(new SkinDataItem("第" + i + "行"));
                form.Show();
                list.SelectedIndex = 5;
                var item = list.SelectedItem;
                // Removing a row above the selection shifts indices, but the selection must stay
                // on the same item.
                list.RemoveAt(0);
                Assert.Same(item, list.SelectedItem);
                list.SelectedIndex = -1;

                // Row 4 spans 150..180 in the content, header 30 high: scrolled to 135 it is half under the header.
                list.AutoScrollPosition = new Point(0, 135);
                // Selecting the half-hidden row must scroll up so the row sits just below the
                // header: 150 - 30 = 120.
                list.SelectedIndex = 4;
                Assert.Equal(120, -list.AutoScrollPosition.Y);

                list.AutoScrollPosition = new Point(0, 135);
                // Scrolled back to 135, row 4 is half under the header. Pixel (width - 20, 20)
                // lies in the 30-high header band and must be the app background.
                using (var bmp = new Bitmap(list.ClientSize.Width, list.ClientSize.Height))
                using (var g = Graphics.FromImage(bmp))
                {
                    typeof(SkinDataList).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(list, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, bmp.Size)) });
                    Assert.Equal(UITheme.Current.AppBg.ToArgb(), bmp.GetPixel(bmp.Width - 20, 20).ToArgb());
                }
            }
        }

        [Fact]
        public void PlusIconStaysInItsCell()
        {
            using (var bmp = new Bitmap(40, 40))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // The cell spans x 20 to 34 and y 0 to 14. (26, 8) is inside and must be drawn on;
                // (26, 25) is below it and must stay white.
                SkinIcon.DrawPlus(g, new Rectangle(20, 0, 14, 14), Color.Black);
                Assert.NotEqual(Color.White.ToArgb(), bmp.GetPixel(26, 8).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(26, 25).ToArgb());
            }
        }

        [Fact]
        public void ConfirmDangerDoesNotConfirmOnEnter()
        {
            bool? enterResult = null;
            // The tick runs inside ConfirmDanger's modal loop and presses Enter there.
            var timer = new Timer { Interval = 300 };
            timer.Tick += delegate
            {
                var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "SkinMessageForm");
                if (dlg == null) return;
                timer.Stop();
                enterResult = (bool)typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dlg, new object[] { Keys.Enter });
                // The focused button must be 否, so Enter must leave the action unconfirmed.
                Assert.Equal("否", dlg.ActiveControl.Text);
            };
            timer.Start();
            bool confirmed = SkinMessageBox.ConfirmDanger("彻底删除？", "危险操作");
            // Confirms the tick really reached the dialog before ConfirmDanger returned.
            Assert.True(enterResult.HasValue);
            Assert.False(confirmed);
        }
    }
}
