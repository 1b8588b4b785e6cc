/*
 * Runs a one-window Windows Forms installer that reads an optional config.json beside the
 * executable and asks a JSON API for one software item's details and download terms. It then
 * downloads the file directly, or first creates a paid order. For a paid order it shows a QR code
 * from the order, polls the order every three seconds and starts the download once the server
 * reports it paid. The file is saved under a name that does not clash with existing files, then
 * opened through the shell. ApiClient throws whenever a response's code is not zero, and the
 * form's handlers catch that and switch the window into a retry state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NativeDownloader
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Sets the process-wide protocol before any request, so it covers both ApiClient and
            // the WebClient used for downloads.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DownloaderForm());
        }
    }

    /// <summary>
    /// Holds the server base URL and software id. The defaults stay in place when config.json is
    /// absent, is not a JSON object, or lacks a key.
    /// </summary>
    internal sealed class AppConfig
    {
        public string ServerUrl = "https://downloads.example";
        public long SoftwareId = 2;

        public static AppConfig Load()
        {
            AppConfig config = new AppConfig();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            if (!File.Exists(path))
            {
                return config;
            }

            string json = File.ReadAllText(path, Encoding.UTF8);
            // A top-level array or scalar is not a dictionary, so the `as` cast yields null and
            // the defaults are returned.
            Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (data == null)
            {
                return config;
            }

            if (data.ContainsKey("serverUrl") && data["serverUrl"] != null)
            {
                config.ServerUrl = Convert.ToString(data["serverUrl"], CultureInfo.InvariantCulture).TrimEnd('/');
            }
            if (data.ContainsKey("softwareId") && data["softwareId"] != null)
            {
                // Accepts either a JSON number or a numeric string, for example "7" gives 7.
                config.SoftwareId = Convert.ToInt64(data["softwareId"], CultureInfo.InvariantCulture);
            }
            return config;
        }
    }

    /// <summary>
    /// All UI state lives here, and every handler runs on the UI thread, so the fields below need
    /// no locking. The server calls block that thread for as long as each request takes.
    /// </summary>
    internal sealed class DownloaderForm : Form
    {
        private readonly AppConfig config;
        private readonly ApiClient api;
        private readonly Timer pollTimer;
        private readonly Label titleLabel;
        private readonly Label descLabel;
        private readonly Label priceLabel;
        private readonly Label statusLabel;
        private readonly PictureBox qrBox;
        private readonly ProgressBar progressBar;
        private readonly Button primaryButton;
        private readonly Button couponButton;
        private readonly Button openFolderButton;
        /// <summary>
        /// One WebClient is reused for every download. Its progress and completion events arrive on
        /// the UI thread because each download is started from that thread.
        /// </summary>
        private readonly WebClient downloader;

        /// <summary>
        /// Raw server data. downloadInfo stays null until the second Bootstrap request succeeds,
        /// and the primary button uses that to decide whether to rerun Bootstrap.
        /// </summary>
        private Dictionary<string, object> software;
        private Dictionary<string, object> downloadInfo;
        /// <summary>
        /// Order number polled by the timer. Each new order replaces it.
        /// </summary>
        private string currentOrderNo;
        /// <summary>
        /// Set before a download starts, so the completion handler and the buttons can delete, open
        /// or locate the file.
        /// </summary>
        private string downloadedFilePath;
        /// <summary>
        /// Zero means the server sent no version, and the order request then sends null.
        /// </summary>
        private long versionId;
        private decimal originalAmount;
        private decimal couponAmount;
        private decimal discountedAmount;
        /// <summary>
        /// Remembers the last coupon choice, so the retry button recreates the same kind of order.
        /// </summary>
        private bool usingCoupon;

        public DownloaderForm()
        {
            config = AppConfig.Load();
            api = new ApiClient(config.ServerUrl);
            downloader = new WebClient();
            downloader.Headers[HttpRequestHeader.UserAgent] = "NativeSoftwareDownloader/1.0";
            downloader.DownloadProgressChanged += OnDownloadProgressChanged;
            downloader.DownloadFileCompleted += OnDownloadFileCompleted;

            Text = "软件安装器";
            Width = 520;
            Height = 640;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);

            titleLabel = new Label { Left = 24, Top = 24, Width = 450, Height = 34, Font = new Font(Font.FontFamily, 16F, FontStyle.Bold), Text = "正在加载..." };
            descLabel = new Label { Left = 24, Top = 66, Width = 450, Height = 70, ForeColor = Color.FromArgb(90, 90, 90) };
            priceLabel = new Label { Left = 24, Top = 146, Width = 450, Height = 36, Font = new Font(Font.FontFamily, 14F, FontStyle.Bold), ForeColor = Color.FromArgb(230, 85, 70) };
            qrBox = new PictureBox { Left = 150, Top = 194, Width = 220, Height = 220, BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
            statusLabel = new Label { Left = 24, Top = 430, Width = 450, Height = 52, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(75, 75, 75) };
            progressBar = new ProgressBar { Left = 40, Top = 492, Width = 420, Height = 18, Visible = false };
            primaryButton = new Button { Left = 135, Top = 530, Width = 250, Height = 42, Text = "立即下载" };
            couponButton = new Button { Left = 135, Top = 580, Width = 250, Height = 32, Text = "使用优惠券", Visible = false };
            openFolderButton = new Button { Left = 390, Top = 530, Width = 80, Height = 42, Text = "目录", Visible = false };

            primaryButton.Click += OnPrimaryButtonClick;
            couponButton.Click += OnCouponButtonClick;
            openFolderButton.Click += OnOpenFolderButtonClick;

            Controls.Add(titleLabel);
            Controls.Add(descLabel);
            Controls.Add(priceLabel);
            Controls.Add(qrBox);
            Controls.Add(statusLabel);
            Controls.Add(progressBar);
            Controls.Add(primaryButton);
            Controls.Add(couponButton);
            Controls.Add(openFolderButton);

            // A Windows Forms timer raises Tick on the UI thread, so the poll never runs at the
            // same time as other handlers.
            pollTimer = new Timer();
            pollTimer.Interval = 3000;
            pollTimer.Tick += OnPollTimerTick;
            // BeginInvoke queues Bootstrap behind the Shown event, so the window is painted before
            // the blocking requests begin.
            Shown += delegate { BeginInvoke(new Action(Bootstrap)); };
        }

        /// <summary>
        /// Makes two requests in order, details then download terms, and chooses the free or paid
        /// path from the second.
        /// </summary>
        private void Bootstrap()
        {
            try
            {
                SetBusy("正在获取软件信息...");
                software = api.Get("/api/public/software/" + config.SoftwareId);
                // Takes "title", or "name" when "title" is blank.
                string title = FirstText(software, "title", "name");
                if (string.IsNullOrWhiteSpace(title)) title = "软件安装包";
                Text = title;
                titleLabel.Text = title;
                descLabel.Text = CleanText(FirstText(software, "description", "content"));

                SetBusy("正在获取下载信息...");
                downloadInfo = api.Get("/api/public/software/" + config.SoftwareId + "/download-info");
                versionId = GetLong(downloadInfo, "versionId");
                // Fallback chain: with only {"totalAmount":19.9}, originalAmount becomes 19.9,
                // couponAmount 0, and discountedAmount also 19.9.
                originalAmount = GetDecimal(downloadInfo, "originalAmount", GetDecimal(downloadInfo, "totalAmount", 0));
                couponAmount = GetDecimal(downloadInfo, "couponAmount", 0);
                discountedAmount = GetDecimal(downloadInfo, "discountedAmount", originalAmount);

                // A missing or false flag counts as free. The download URL is read only when the
                // button is clicked.
                if (!GetBool(downloadInfo, "requiresPayment"))
                {
                    priceLabel.Text = "免费获取";
                    statusLabel.Text = "点击按钮开始下载。";
                    primaryButton.Text = "立即下载";
                    primaryButton.Enabled = true;
                    couponButton.Visible = false;
                    return;
                }

                RenderPrice(false);
                statusLabel.Text = "正在生成微信支付二维码...";
                // The paid path creates a non-coupon order straight away, so the QR code appears
                // without a click.
                CreateOrder(false);
            }
            catch (Exception ex)
            {
                // Covers network errors and non-zero server codes. On a first run downloadInfo is
                // still null, so the retry button calls Bootstrap again.
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Each call creates a new order on the server and resets the window to the waiting state.
        /// </summary>
        private void CreateOrder(bool useCoupon)
        {
            try
            {
                usingCoupon = useCoupon;
                // Stops polling first, so a tick cannot query the previous order while
                // currentOrderNo is being replaced.
                pollTimer.Stop();
                qrBox.Visible = false;
                progressBar.Visible = false;
                primaryButton.Enabled = false;
                // The coupon button is offered only when a coupon exists and this order does not
                // already use it.
                couponButton.Visible = couponAmount > 0 && !useCoupon;
                statusLabel.Text = "正在生成微信支付二维码...";

                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["softwareId"] = config.SoftwareId;
                // The cast to object lets the conditional mix null with a long. Null is serialized
                // as JSON null.
                payload["versionId"] = versionId == 0 ? null : (object)versionId;
                payload["useCoupon"] = useCoupon;

                Dictionary<string, object> order = api.Post("/api/public/pay/orders", payload);
                currentOrderNo = GetString(order, "orderNo");
                // The server's total is preferred. The locally computed amount is used only when
                // the order omits totalAmount.
                decimal total = GetDecimal(order, "totalAmount", useCoupon ? discountedAmount : originalAmount);
                priceLabel.Text = "支付金额：¥" + total.ToString("0.00", CultureInfo.InvariantCulture);

                string paidTime = GetString(order, "paidTime");
                string downloadUrl = GetString(order, "downloadUrl");
                // An order that comes back already paid, with both a paid time and a URL, skips
                // the QR code and polling.
                if (!string.IsNullOrWhiteSpace(paidTime) && !string.IsNullOrWhiteSpace(downloadUrl))
                {
                    StartDownload(downloadUrl);
                    return;
                }

                // The server may return a relative path, which ResolveUrl joins to the base URL.
                string qrUrl = ResolveUrl(GetString(order, "qrCodeUrl"));
                if (string.IsNullOrWhiteSpace(qrUrl)) throw new InvalidOperationException("二维码地址为空");
                // LoadAsync fetches the image without blocking the UI thread.
                qrBox.LoadAsync(qrUrl);
                qrBox.Visible = true;
                string couponText = useCoupon && couponAmount > 0 ? "已使用优惠券 ¥" + couponAmount.ToString("0.00", CultureInfo.InvariantCulture) + "。" : "";
                statusLabel.Text = couponText + "请使用微信扫一扫完成支付，支付成功后自动下载。";
                // Polling starts only once a QR code is on screen.
                pollTimer.Start();
            }
            catch (Exception ex)
            {
                ShowError("创建订单失败：" + ex.Message);
            }
        }

        private void OnPollTimerTick(object sender, EventArgs e)
        {
            // Ticks with no order yet do nothing.
            if (string.IsNullOrWhiteSpace(currentOrderNo)) return;
            try
            {
                // The order number is escaped because it becomes a path segment.
                Dictionary<string, object> status = api.Get("/api/public/pay/orders/" + Uri.EscapeDataString(currentOrderNo));
                // "paid" is checked before the status, so a paid order downloads whatever its
                // status string says.
                if (GetBool(status, "paid"))
                {
                    pollTimer.Stop();
                    string downloadUrl = GetString(status, "downloadUrl");
                    if (string.IsNullOrWhiteSpace(downloadUrl)) { ShowError("支付成功但下载地址为空"); return; }
                    statusLabel.Text = "支付成功，正在开始下载...";
                    StartDownload(downloadUrl);
                }
                else if (string.Equals(GetString(status, "orderStatus"), "CLOSED", StringComparison.OrdinalIgnoreCase))
                {
                    // Only "CLOSED" (any case) ends polling here. Any other status keeps the timer
                    // running. The re-enabled button then calls CreateOrder for a fresh order.
                    pollTimer.Stop();
                    statusLabel.Text = "订单已超时，请重新生成二维码。";
                    primaryButton.Text = "重新生成二维码";
                    primaryButton.Enabled = true;
                }
            }
            catch
            {
                // 网络短暂波动时继续轮询，避免误判支付失败。
            }
        }

        private void StartDownload(string url)
        {
            try
            {
                // Also reached directly from CreateOrder, so polling stops however the download
                // was triggered.
                pollTimer.Stop();
                string resolved = ResolveUrl(url);
                string fileName = ResolveFileName(resolved);
                // Uses the Downloads folder under the user profile, or the application folder when
                // that folder does not exist.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(folder)) folder = AppDomain.CurrentDomain.BaseDirectory;
                // Picks a name that does not overwrite an existing file, for example setup(1).exe.
                string target = GetAvailablePath(Path.Combine(folder, fileName));
                downloadedFilePath = target;

                progressBar.Value = 0;
                progressBar.Visible = true;
                qrBox.Visible = false;
                primaryButton.Enabled = false;
                couponButton.Visible = false;
                statusLabel.Text = "正在下载：" + fileName;
                // Returns at once. Progress and completion come later through the WebClient
                // events.
                downloader.DownloadFileAsync(new Uri(resolved), target);
            }
            catch (Exception ex)
            {
                ShowError("下载失败：" + ex.Message);
            }
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Clamped to 0..100 because ProgressBar.Value throws outside its default Minimum and
            // Maximum.
            int percent = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            progressBar.Value = percent;
            statusLabel.Text = "正在下载：" + percent + "%";
        }

        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Removes the partial file. File.Delete does not throw when the file is already
                // gone.
                File.Delete(downloadedFilePath);
                ShowError("下载失败：" + e.Error.Message);
                return;
            }
            statusLabel.Text = "下载完成，正在打开安装包...";
            // The button now reopens the file, because OnPrimaryButtonClick checks for an existing
            // downloaded file first.
            primaryButton.Text = "重新打开";
            primaryButton.Enabled = true;
            openFolderButton.Visible = true;
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(downloadedFilePath);
                // UseShellExecute opens the file with whatever the shell associates with its type,
                // for example runs an installer.
                start.UseShellExecute = true;
                Process.Start(start);
            }
            catch (Exception ex)
            {
                statusLabel.Text = "下载完成，但打开失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Checks in order: reopen an existing download, rerun Bootstrap when terms are missing,
        /// download directly when free, otherwise create a new order with the last coupon choice.
        /// </summary>
        private void OnPrimaryButtonClick(object sender, EventArgs e)
        {
            // If the file has been deleted since, the click falls through to download or order
            // again.
            if (!string.IsNullOrWhiteSpace(downloadedFilePath) && File.Exists(downloadedFilePath))
            {
                ProcessStartInfo start = new ProcessStartInfo(downloadedFilePath);
                start.UseShellExecute = true;
                Process.Start(start);
                return;
            }
            if (downloadInfo == null)
            {
                Bootstrap();
                return;
            }
            if (!GetBool(downloadInfo, "requiresPayment"))
            {
                string url = GetString(downloadInfo, "downloadUrl");
                if (string.IsNullOrWhiteSpace(url)) { ShowError("下载地址为空"); return; }
                StartDownload(url);
            }
            else
            {
                CreateOrder(usingCoupon);
            }
        }

        private void OnCouponButtonClick(object sender, EventArgs e)
        {
            // Updates the price before the blocking order request. CreateOrder later overwrites it
            // with the server's total.
            RenderPrice(true);
            CreateOrder(true);
        }

        private void OnOpenFolderButtonClick(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(downloadedFilePath) && File.Exists(downloadedFilePath))
            {
                // /select opens Explorer with the file highlighted. The quotes keep paths with
                // spaces intact.
                Process.Start("explorer.exe", "/select,\"" + downloadedFilePath + "\"");
            }
        }

        /// <summary>
        /// Example: original 19.90, coupon 5, discounted 14.90. With useCoupon the label shows
        /// ¥14.90. InvariantCulture keeps "." as the decimal separator.
        /// </summary>
        private void RenderPrice(bool useCoupon)
        {
            decimal amount = useCoupon ? discountedAmount : originalAmount;
            priceLabel.Text = "支付金额：¥" + amount.ToString("0.00", CultureInfo.InvariantCulture);
            if (useCoupon && couponAmount > 0)
            {
                statusLabel.Text = "已使用优惠券 ¥" + couponAmount.ToString("0.00", CultureInfo.InvariantCulture) + "。";
            }
        }

        /// <summary>
        /// Disables the button while blocking requests run, so a click cannot start a second pass.
        /// </summary>
        private void SetBusy(string text)
        {
            statusLabel.Text = text;
            primaryButton.Enabled = false;
        }

        /// <summary>
        /// Shared failure state. It stops polling and hides the QR code and coupon option, and the
        /// retry button then follows OnPrimaryButtonClick's checks.
        /// </summary>
        private void ShowError(string text)
        {
            pollTimer.Stop();
            statusLabel.Text = text;
            primaryButton.Text = "重试";
            primaryButton.Enabled = true;
            couponButton.Visible = false;
            qrBox.Visible = false;
        }

        private string ResolveUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
            if (!url.StartsWith("/")) url = "/" + url;
            return config.ServerUrl.TrimEnd('/') + url;
        }

        /// <summary>
        /// Uses the last path segment, unescaped, ignoring the query: ".../dl/My%20Tool.exe?t=1"
        /// gives "My Tool.exe". A segment without a dot, or a URL that fails to parse, gives the
        /// fixed default name.
        /// </summary>
        private static string ResolveFileName(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string name = Path.GetFileName(uri.AbsolutePath);
                if (!string.IsNullOrWhiteSpace(name) && name.Contains(".")) return Uri.UnescapeDataString(name);
            }
            catch { }
            return "software-setup.exe";
        }

        /// <summary>
        /// Counts up from 1: if setup.exe and setup(1).exe exist, it returns setup(2).exe.
        /// </summary>
        private static string GetAvailablePath(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            int i = 1;
            while (true)
            {
                string candidate = Path.Combine(dir, name + "(" + i + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
                i++;
            }
        }

        /// <summary>
        /// Blank input returns a fixed blurb. Otherwise every character from "&lt;" through the
        /// next "&gt;" is dropped, so "&lt;p&gt;Hi&lt;/p&gt;" gives "Hi". Results over 90
        /// characters are cut to 90 plus "...".
        /// </summary>
        private static string CleanText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "高效工具，助你一步到位完成工作。";
            StringBuilder sb = new StringBuilder();
            bool inTag = false;
            foreach (char c in value)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            string text = sb.ToString().Trim();
            if (text.Length > 90) text = text.Substring(0, 90) + "...";
            return text;
        }

        /// <summary>
        /// Returns the first non-blank value among the keys in the given order, or "" when all are
        /// blank.
        /// </summary>
        private static string FirstText(Dictionary<string, object> data, params string[] keys)
        {
            foreach (string key in keys)
            {
                string value = GetString(data, key);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }

        /// <summary>
        /// A missing key or null value gives "". Numbers are formatted invariantly, for example
        /// 12.5 gives "12.5".
        /// </summary>
        private static string GetString(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return "";
            return Convert.ToString(data[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts a JSON bool, "true" in any case, or anything that formats as "1". So 1 is true,
        /// "0" is false and a missing key is false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return false;
            if (data[key] is bool) return (bool)data[key];
            return string.Equals(Convert.ToString(data[key], CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase)
                || Convert.ToString(data[key], CultureInfo.InvariantCulture) == "1";
        }

        /// <summary>
        /// A missing key gives 0, which CreateOrder treats as no version. A non-numeric string
        /// throws.
        /// </summary>
        private static long GetLong(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return 0;
            return Convert.ToInt64(data[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The fallback applies only to a missing key or null value. A present value is converted
        /// even when it is zero.
        /// </summary>
        private static decimal GetDecimal(Dictionary<string, object> data, string key, decimal fallback)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return fallback;
            return Convert.ToDecimal(data[key], CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Sends JSON requests and unwraps the server's {code, msg, data} envelope into the data
    /// object.
    /// </summary>
    internal sealed class ApiClient
    {
        private readonly string serverUrl;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public ApiClient(string serverUrl)
        {
            // Trimmed so paths beginning with "/" join without a double slash.
            this.serverUrl = serverUrl.TrimEnd('/');
        }

        public Dictionary<string, object> Get(string path)
        {
            return Request("GET", path, null);
        }

        public Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            // Null dictionary values are serialized as JSON null.
            return Request("POST", path, serializer.Serialize(body));
        }

        private Dictionary<string, object> Request(string method, string path, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + path);
            request.Method = method;
            request.Accept = "application/json";
            request.UserAgent = "NativeSoftwareDownloader/1.0";
            // 15000 ms applies to getting the request stream and to getting the response.
            request.Timeout = 15000;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json; charset=utf-8";
                // The length is set before the body is written, because HttpWebRequest needs it
                // before GetRequestStream.
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            string text;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // An HTTP error with a body becomes an InvalidOperationException carrying the raw
                // body text, which callers show to the user. Failures without a response, such as
                // timeouts, rethrow the WebException.
                if (ex.Response != null)
                {
                    using (Stream stream = ex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        throw new InvalidOperationException(reader.ReadToEnd());
                    }
                }
                throw;
            }

            // A JSON array or scalar at the top level is rejected as a format error.
            Dictionary<string, object> root = serializer.DeserializeObject(text) as Dictionary<string, object>;
            if (root == null) throw new InvalidOperationException("服务器返回格式错误");
            // A missing code counts as -1, so it fails. {"code":0,"data":{...}} succeeds, while
            // {"code":401,"msg":"x"} throws "x".
            int code = root.ContainsKey("code") && root["code"] != null ? Convert.ToInt32(root["code"], CultureInfo.InvariantCulture) : -1;
            if (code != 0)
            {
                string msg = root.ContainsKey("msg") && root["msg"] != null ? Convert.ToString(root["msg"], CultureInfo.InvariantCulture) : "请求失败";
                throw new InvalidOperationException(msg);
            }
            // A missing data field yields an empty dictionary, so the form's Get helpers return
            // their defaults.
            if (!root.ContainsKey("data") || root["data"] == null) return new Dictionary<string, object>();
            Dictionary<string, object> data = root["data"] as Dictionary<string, object>;
            // A data field that is an array or scalar is rejected rather than returned.
            if (data == null) throw new InvalidOperationException("服务器 data 格式错误");
            return data;
        }
    }
}
