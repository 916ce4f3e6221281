using System;
using System.IO;
using System.Net;
using System.Threading;
using CertGuard.App;
using CertGuard.Core.Services;
using Xunit;

namespace CertGuard.Tests
{
    /// <summary>The jobs that talk to the maker's servers, against the stand-in server on 127.0.0.1.</summary>
    public class StandInTests : IDisposable
    {
        private readonly HttpListener _server;
        private readonly string _data;
        private readonly string _base;

        public StandInTests()
        {
            TestEnv.Init();
            _data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_data, "update"));
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(f, Path.Combine(_data, f.Substring(src.Length + 1)));
            // Next(20000) returns 0 to 19999, so the port falls between 20000 and 39999.
            int port = 20000 + new Random().Next(20000);
            _server = StandInServer.Server.Start(port, _data);
            _base = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("ELMEREX_UPDATE_URL", _base + "/dt/softupdate/check");
            Environment.SetEnvironmentVariable("ELMEREX_SOFTCENTER_URL", _base + "/soft/blog/api/resource/list");
            Environment.SetEnvironmentVariable("ELMEREX_REGISTER_URL", _base + "/dt/getsoftkey");
            ProductCatalogBridge.EnsureRegistered();
        }

        public void Dispose() { _server.Stop(); }

        /// <summary>
        /// start receives a callback that stores the result and sets the event. The test then waits
        /// up to 20000 ms, which is 20 seconds, and fails if the callback never runs.
        /// </summary>
        private static T Wait<T>(Action<Action<T>> start) where T : class
        {
            T got = null;
            var done = new ManualResetEvent(false);
            start(r => { got = r; done.Set(); });
            Assert.True(done.WaitOne(20000));
            return got;
        }

        [Fact]
        public void UpdateIsFoundDownloadedAndChecked()
        {
            var svc = new UpdateService();
            var check = Wait<UpdateCheckResult>(cb => svc.CheckAsync(cb));
            Assert.True(check.HasUpdate, check.Message);
            Assert.Equal("1.0.6", check.Info.LatestVersion);
            var dl = Wait<UpdateDownloadResult>(cb => svc.DownloadAsync(check.Info, null, null, cb));
            Assert.True(dl.Ok, dl.Message);
            // The downloaded file must match the served installer byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_data, "update", "CertGuard_1.0.6_setup.exe")), File.ReadAllBytes(dl.Path));

            // Changing the expected digest so it no longer matches the file makes the same
            // download fail verification, and the message names SHA-256.
            check.Info.Sha256 = new string('0', 64);
            var bad = Wait<UpdateDownloadResult>(cb => svc.DownloadAsync(check.Info, null, null, cb));
            Assert.False(bad.Ok);
            Assert.Contains("SHA-256", bad.Message);
        }

        [Fact]
        public void NoUpdateWhenTheServerHoldsNothingNewer()
        {
            // Overwriting package.txt makes the server advertise version 1.0.5, and the check must
            // report that version with no update.
            File.WriteAllText(Path.Combine(_data, "update", "package.txt"), "version=1.0.5\nfile=CertGuard_1.0.6_setup.exe\n");
            var check = Wait<UpdateCheckResult>(cb => new UpdateService().CheckAsync(cb));
            Assert.True(check.Ok);
            Assert.False(check.HasUpdate);
            Assert.Equal("1.0.5", check.LatestVersion);
        }

        [Fact]
        public void CatalogueSearchPagesThrough()
        {
            var page = new SoftwareCenterService().Query(2, 3, "台账");
            Assert.Null(page.Error);
            Assert.Equal(3, page.Items.Count);
            Assert.True(page.Total > 6);
            Assert.True(page.HasNext);
            Assert.All(page.Items, i => Assert.Contains("台账", i.Title + i.Intro));
            // The detail link is resolved to an absolute http or https address.
            Assert.StartsWith("http", SoftwareCenterService.ResolveDetailUrl(page.Items[0]));
        }

        [Fact]
        public void SoftwareCentrePageListsTheFirstPage()
        {
            // The page asks before its window exists, as it does behind the main window's tabs.
            using (var host = new System.Windows.Forms.Form())
            using (var page = new CertGuard.App.Pages.SoftwareCenterPage())
            {
                var grid = (DeskUi.SkinDataList)AppTests.Field(page, "_grid");
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                int ticks = 0;
                // The timer polls every 100 ms and closes the host once the grid has rows or after
                // 100 ticks, about 10 seconds.
                timer.Tick += delegate { if (grid.Items.Count > 0 || ++ticks > 100) { timer.Stop(); host.Close(); } };
                host.Shown += delegate { page.RefreshData(); timer.Start(); };
                // ShowDialog runs a message loop, so results that reach the page on the UI thread
                // can fill the grid while the test waits.
                host.ShowDialog();
                Assert.Equal(SoftwareCenterService.DefaultPageSize, grid.Items.Count);
            }
        }

        [Fact]
        public void OnlineRegistrationIsRefused()
        {
            var r = Wait<OnlineRegisterResult>(cb => OnlineRegister.Begin("demo", "secret", cb));
            Assert.NotNull(r);
            Assert.False(r.Ok);
            Assert.False(string.IsNullOrEmpty(r.Message));
        }

        [Fact]
        public void UsageReportIsReceived()
        {
            Environment.SetEnvironmentVariable("RCW_USAGE_OFF", null);
            Environment.SetEnvironmentVariable("RCW_USAGE_URL", _base + "/dt/countsoftinfo");
            try
            {
                UsageReport.FireOnce("Z03", "无忧证照管理系统", "1.0.5", new string[0]);
                string log = Path.Combine(_data, "usage.log");
                // The report is sent in the background, so the test polls up to 50 times at 100
                // ms, about 5 seconds, for the server's log file.
                for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
                Assert.Contains("softid=Z03", File.ReadAllText(log));
                Assert.Contains("ver=1.0.5", File.ReadAllText(log));
            }
            finally { Environment.SetEnvironmentVariable("RCW_USAGE_OFF", "1"); }
        }
    }
}
