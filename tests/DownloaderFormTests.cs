/*
 * Opens DownloaderForm with a config.json written beside the test assembly, then checks its
 * private controls and fields through reflection while polling. Open installs a Windows Forms
 * synchronization context, and WaitFor pumps messages between polls, so UI work queued on the test
 * thread runs only while a test waits. Servers are scoped with using, so each listener closes
 * before the next one binds the same port, and each new Server starts with no orders. Payment is
 * triggered from outside, through the stub's pay route.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DownloadServer;
using Xunit;

namespace NativeDownloader.Tests
{
    // Drives the real DownloaderForm against the server replacement from stubs/, started here on 127.0.0.1.
    // The README's test command puts stubs/ first on PATH, for the explorer stand-in.
    public class DownloaderFormTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own port,
        /// which the Servers it starts one after another share.
        /// </summary>
        private readonly int port = FreePort();

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return free;
        }

        private DownloaderForm Open(string config)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"), config.Replace("URL", "\"http://127.0.0.1:" + port + "\""));
            // This context queues posted work to the thread's message queue, where
            // Application.DoEvents in WaitFor runs it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            DownloaderForm form = new DownloaderForm();
            form.Show();
            return form;
        }

        private static T Field<T>(DownloaderForm form, string name)
        {
            // A wrong name makes GetField return null, so this line throws NullReferenceException;
            // a wrong T throws InvalidCastException.
            return (T)typeof(DownloaderForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static string Status(DownloaderForm form)
        {
            return Field<Label>(form, "statusLabel").Text;
        }

        /// <summary>
        /// Polls every 20 ms for up to 20 seconds; the deadline is checked only after the condition
        /// fails, so a condition that already holds always passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static string WaitForFile(string path, int lines)
        {
            // Existence is checked first because ReadAllLines throws on a missing file; the trim
            // below drops the final newline, so two appended lines compare equal to a + NewLine +
            // b.
            WaitFor(() => File.Exists(path) && File.ReadAllLines(path).Length >= lines);
            return File.ReadAllText(path).Trim();
        }

        private void Pay(DownloaderForm form)
        {
            // UploadString posts an empty body, and the stub marks the form's current order paid.
            new WebClient().UploadString("http://127.0.0.1:" + port + "/stub/orders/" + Field<string>(form, "currentOrderNo") + "/pay", "");
        }

        private static void WaitForDownload(DownloaderForm form)
        {
            WaitFor(() => Field<Button>(form, "primaryButton").Text == "重新打开");
        }

        [Fact]
        public void StartShowsTheSoftwareOfTheConfiguredEntry()
        {
            using (new Server(port))
            using (DownloaderForm form = Open("{\"serverUrl\": URL}"))
            {
                Assert.Equal("软件安装器", form.Text);
                WaitFor(() => Field<PictureBox>(form, "qrBox").Visible);
                Assert.Equal("高效截图专业版", form.Text);
                Assert.Equal("高效截图专业版", Field<Label>(form, "titleLabel").Text);
                string description = Field<Label>(form, "descLabel").Text;
                Assert.StartsWith("一键截图、标注与分享。滚动长截图", description);
                // 93 characters, including the trailing "...", leave 90 characters of the
                // description.
                Assert.Equal(93, description.Length);
                Assert.EndsWith("...", description);
                Assert.Equal("支付金额：¥49.90", Field<Label>(form, "priceLabel").Text);
                Assert.True(Field<Button>(form, "couponButton").Visible);
            }
        }

        [Fact]
        public void FreeDownloadSavesStartsAndShowsTheInstaller()
        {
            // Falls back to the test folder when there is no Downloads folder; old NoteSetup
            // copies are removed so the two saves land as NoteSetup.exe and then NoteSetup(1).exe.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(folder)) folder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string old in Directory.GetFiles(folder, "NoteSetup*.exe")) File.Delete(old);
            string ran = Path.Combine(folder, "installer-ran.txt");
            string selected = Path.Combine(folder, "explorer-selected.txt");
            // File.Delete ignores a missing file; clearing both markers makes WaitForFile count
            // only this run's lines.
            File.Delete(ran);
            File.Delete(selected);

            using (new Server(port))
            {
                using (DownloaderForm form = Open("{\"serverUrl\": URL, \"softwareId\": 1}"))
                {
                    Button primary = Field<Button>(form, "primaryButton");
                    WaitFor(() => Field<Label>(form, "priceLabel").Text == "免费获取");
                    primary.PerformClick();
                    WaitForDownload(form);
                    string saved = Path.Combine(folder, "NoteSetup.exe");
                    Assert.Equal(saved, Field<string>(form, "downloadedFilePath"));
                    Assert.Equal(100, Field<ProgressBar>(form, "progressBar").Value);
                    Assert.Equal(saved, WaitForFile(ran, 1));

                    primary.PerformClick();
                    Assert.Equal(saved + Environment.NewLine + saved, WaitForFile(ran, 2));
                    Field<Button>(form, "openFolderButton").PerformClick();
                    Assert.Equal(saved, WaitForFile(selected, 1));
                }
                using (DownloaderForm again = Open("{\"serverUrl\": URL, \"softwareId\": 1}"))
                {
                    WaitFor(() => Field<Label>(again, "priceLabel").Text == "免费获取");
                    Field<Button>(again, "primaryButton").PerformClick();
                    WaitForDownload(again);
                    Assert.Equal(Path.Combine(folder, "NoteSetup(1).exe"), Field<string>(again, "downloadedFilePath"));
                }
            }
        }

        [Fact]
        public void PaidOrderDownloadsOncePaid()
        {
            using (new Server(port))
            {
                using (DownloaderForm form = Open("{\"serverUrl\": URL, \"softwareId\": 2}"))
                {
                    WaitFor(() => Field<PictureBox>(form, "qrBox").Image != null);
                    Assert.Equal("请使用微信扫一扫完成支付，支付成功后自动下载。", Status(form));
                    Pay(form);
                    WaitForDownload(form);
                    Assert.True(File.Exists(Field<string>(form, "downloadedFilePath")));
                }
                // The stub's CreateOrder returns the existing paid order for the same entry
                // instead of making a new one, so this form downloads without a QR image.
                using (DownloaderForm again = Open("{\"serverUrl\": URL, \"softwareId\": 2}"))
                {
                    WaitForDownload(again);
                    Assert.Null(Field<PictureBox>(again, "qrBox").Image);
                }
            }
        }

        [Fact]
        public void CouponOrderIsDiscountedAndKeptWhenTheOrderTimesOut()
        {
            using (Server server = new Server(port))
            using (DownloaderForm form = Open("{\"serverUrl\": URL, \"softwareId\": 2}"))
            {
                // Set after the server starts but still in effect, because OrderInfo reads it on
                // every call; unpaid orders older than one second then report CLOSED.
                server.OrderTimeoutSeconds = 1;
                bool loaded = false;
                // Waiting for LoadCompleted puts the first QR image in place before the coupon
                // click.
                Field<PictureBox>(form, "qrBox").LoadCompleted += delegate { loaded = true; };
                WaitFor(() => loaded);
                Field<Button>(form, "couponButton").PerformClick();
                // The stub subtracts the coupon only when useCoupon is true: 49.90 - 10.00 =
                // 39.90.
                Assert.Equal("支付金额：¥39.90", Field<Label>(form, "priceLabel").Text);
                Assert.Equal("已使用优惠券 ¥10.00。请使用微信扫一扫完成支付，支付成功后自动下载。", Status(form));
                Assert.False(Field<Button>(form, "couponButton").Visible);
                string first = Field<string>(form, "currentOrderNo");

                WaitFor(() => Status(form) == "订单已超时，请重新生成二维码。");
                Button primary = Field<Button>(form, "primaryButton");
                Assert.Equal("重新生成二维码", primary.Text);
                // The stub numbers orders ND plus one more than the count it holds, so a
                // regenerated order never reuses the first number.
                primary.PerformClick();
                Assert.NotEqual(first, Field<string>(form, "currentOrderNo"));
                Assert.Equal("支付金额：¥39.90", Field<Label>(form, "priceLabel").Text);
                Assert.StartsWith("已使用优惠券 ¥10.00。", Status(form));
            }
        }

        [Fact]
        public void ErrorsAreShownAndRetryLoadsAgain()
        {
            // No server is bound yet, so loading fails with a refused connection; the server
            // started below answers the retry.
            using (DownloaderForm form = Open("{\"serverUrl\": URL, \"softwareId\": 2}"))
            {
                Button primary = Field<Button>(form, "primaryButton");
                WaitFor(() => primary.Text == "重试");
                Assert.Contains("refused", Status(form));
                using (new Server(port))
                {
                    primary.PerformClick();
                    WaitFor(() => Field<PictureBox>(form, "qrBox").Visible);
                    Assert.Equal("高效截图专业版", form.Text);
                }
            }
            using (new Server(port))
            using (DownloaderForm form = Open("{\"serverUrl\": URL, \"softwareId\": 9}"))
            {
                WaitFor(() => Field<Button>(form, "primaryButton").Text == "重试");
                // The stub answers an unknown id with code 1 and its exception message, which the
                // form must show as the status.
                Assert.Equal("软件不存在", Status(form));
            }
            using (new Server(port) { OmitDownloadUrl = true })
            using (DownloaderForm form = Open("{\"serverUrl\": URL, \"softwareId\": 2}"))
            {
                WaitFor(() => Field<PictureBox>(form, "qrBox").Visible);
                Pay(form);
                WaitFor(() => Field<Button>(form, "primaryButton").Text == "重试");
                Assert.Equal("支付成功但下载地址为空", Status(form));
                Assert.False(Field<PictureBox>(form, "qrBox").Visible);
            }
            using (DownloaderForm form = Open("{\"serverUrl\": URL, \"softwareId\": 1}"))
            {
                Button primary = Field<Button>(form, "primaryButton");
                // The server lives only for this wait, so the download after the click finds
                // nothing listening.
                using (new Server(port)) WaitFor(() => Field<Label>(form, "priceLabel").Text == "免费获取");
                primary.PerformClick();
                WaitFor(() => primary.Text == "重试");
                Assert.StartsWith("下载失败：", Status(form));
                // A fresh server has no orders, which is enough here because the free entry's file
                // is sent without one.
                using (new Server(port))
                {
                    primary.PerformClick();
                    WaitForDownload(form);
                }
            }
        }
    }
}
