// Stand-in for the publisher's downloads server: a small working replacement on HttpListener that
// answers only what NativeDownloader calls, from the catalogue in catalog.json. WeChat Pay is a plain
// stand-in inside it: orders live in memory and stay unpaid; only a test's own call to
// POST /stub/orders/{orderNo}/pay makes one paid. Every entry's file is the installer stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using QRCoder;

namespace DownloadServer
{
    public sealed class Server : IDisposable
    {
        private sealed class Order
        {
            public string OrderNo;
            public Dictionary<string, object> Software;
            public decimal TotalAmount;
            public DateTime Created;
            public string PaidTime;
        }

        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly HttpListener listener = new HttpListener();
        private readonly object[] catalog;
        private readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        public int OrderTimeoutSeconds;
        public bool OmitDownloadUrl;

        public Server(int port)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json");
            Dictionary<string, object> data = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8));
            OrderTimeoutSeconds = Convert.ToInt32(data["orderTimeoutSeconds"], CultureInfo.InvariantCulture);
            catalog = (object[])data["software"];
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private static void Main(string[] args)
        {
            using (new Server(int.Parse(args[0], CultureInfo.InvariantCulture)))
            {
                Console.WriteLine("downloads server stand-in on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { Handle(context); }
                    catch (Exception ex) { Console.WriteLine(ex.Message); }
                });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string[] parts = (request.HttpMethod + request.Url.AbsolutePath.TrimEnd('/')).Split('/');
            Dictionary<string, object> reply = new Dictionary<string, object>();
            try
            {
                lock (orders)
                {
                    if (Is(parts, "GET/api/public/software/*")) reply["data"] = SoftwareInfo(FindSoftware(parts[4]));
                    else if (Is(parts, "GET/api/public/software/*/download-info")) reply["data"] = DownloadInfo(FindSoftware(parts[4]));
                    else if (Is(parts, "POST/api/public/pay/orders")) reply["data"] = CreateOrder(ReadBody(request));
                    else if (Is(parts, "GET/api/public/pay/orders/*")) reply["data"] = OrderInfo(FindOrder(parts[5]));
                    else if (Is(parts, "POST/stub/orders/*/pay"))
                    {
                        FindOrder(parts[3]).PaidTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        Console.WriteLine("order " + parts[3] + " paid");
                    }
                    else if (Is(parts, "GET/qr/*"))
                    {
                        Send(context, 200, "image/png", PngByteQRCodeHelper.GetQRCode("weixin://wxpay/bizpayurl?pr=" + FindOrder(parts[2]).OrderNo, QRCodeGenerator.ECCLevel.M, 8));
                        return;
                    }
                    else if (Is(parts, "GET/files/*/*"))
                    {
                        SendFile(context, FindSoftware(parts[2]), parts[3], request.QueryString["order"]);
                        return;
                    }
                    else
                    {
                        Send(context, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not Found"));
                        return;
                    }
                }
                reply["code"] = 0;
                reply["msg"] = "ok";
            }
            catch (Exception ex)
            {
                reply["code"] = 1;
                reply["msg"] = ex.Message;
            }
            Send(context, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(serializer.Serialize(reply)));
        }

        private static bool Is(string[] parts, string pattern)
        {
            string[] expected = pattern.Split('/');
            if (expected.Length != parts.Length) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (expected[i] != "*" && expected[i] != parts[i]) return false;
            }
            return true;
        }

        private Dictionary<string, object> ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return (Dictionary<string, object>)serializer.DeserializeObject(reader.ReadToEnd());
            }
        }

        private Dictionary<string, object> FindSoftware(object id)
        {
            foreach (Dictionary<string, object> entry in catalog)
            {
                if (Convert.ToString(entry["id"], CultureInfo.InvariantCulture) == Convert.ToString(id, CultureInfo.InvariantCulture)) return entry;
            }
            throw new InvalidOperationException("软件不存在");
        }

        private Order FindOrder(string orderNo)
        {
            Order order;
            if (!orders.TryGetValue(orderNo, out order)) throw new InvalidOperationException("订单不存在");
            return order;
        }

        private static decimal Amount(Dictionary<string, object> software, string key)
        {
            return Convert.ToDecimal(software[key], CultureInfo.InvariantCulture);
        }

        private static string FileUrl(Dictionary<string, object> software)
        {
            return "/files/" + software["id"] + "/" + software["file"];
        }

        private static Dictionary<string, object> SoftwareInfo(Dictionary<string, object> software)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["title"] = software["title"];
            data["description"] = software["description"];
            return data;
        }

        private static Dictionary<string, object> DownloadInfo(Dictionary<string, object> software)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["versionId"] = software["versionId"];
            decimal price = Amount(software, "price");
            decimal coupon = Amount(software, "coupon");
            data["requiresPayment"] = price > 0;
            data["originalAmount"] = price;
            data["couponAmount"] = coupon;
            data["discountedAmount"] = price - coupon;
            if (price == 0) data["downloadUrl"] = FileUrl(software);
            return data;
        }

        private Dictionary<string, object> CreateOrder(Dictionary<string, object> payload)
        {
            Dictionary<string, object> software = FindSoftware(payload["softwareId"]);
            if (Amount(software, "price") == 0) throw new InvalidOperationException("免费软件无需支付");
            if (payload["versionId"] != null && Convert.ToInt64(payload["versionId"]) != Convert.ToInt64(software["versionId"])) throw new InvalidOperationException("版本不存在");

            foreach (Order paid in orders.Values)
            {
                if (paid.Software == software && paid.PaidTime != null) return OrderInfo(paid);
            }
            Order order = new Order { OrderNo = "ND" + (orders.Count + 1), Software = software, Created = DateTime.Now };
            order.TotalAmount = Amount(software, "price") - (true.Equals(payload["useCoupon"]) ? Amount(software, "coupon") : 0);
            orders[order.OrderNo] = order;
            Console.WriteLine("order " + order.OrderNo + " created: " + order.TotalAmount);
            return OrderInfo(order);
        }

        private Dictionary<string, object> OrderInfo(Order order)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["orderNo"] = order.OrderNo;
            data["totalAmount"] = order.TotalAmount;
            data["qrCodeUrl"] = "/qr/" + order.OrderNo;
            data["paid"] = order.PaidTime != null;
            data["paidTime"] = order.PaidTime;
            data["orderStatus"] = order.PaidTime != null ? "SUCCESS" : DateTime.Now - order.Created > TimeSpan.FromSeconds(OrderTimeoutSeconds) ? "CLOSED" : "NOTPAY";
            if (order.PaidTime != null && !OmitDownloadUrl) data["downloadUrl"] = FileUrl(order.Software) + "?order=" + order.OrderNo;
            return data;
        }

        private void SendFile(HttpListenerContext context, Dictionary<string, object> software, string name, string orderNo)
        {
            Order order;
            bool allowed = Amount(software, "price") == 0 || (orderNo != null && orders.TryGetValue(orderNo, out order) && order.Software == software && order.PaidTime != null);
            if (name != (string)software["file"] || !allowed)
            {
                Send(context, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Forbidden"));
                return;
            }
            Send(context, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe")));
        }

        private static void Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
