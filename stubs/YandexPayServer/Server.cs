/*
 * Stand-in for the servers that the plugin talks to, on one port of this machine:
 * - the payment API (/s1/...): the accounts of a user token from accounts.json, and operations
 *   that are created, paid by opening their QR address (the customer's phone), read, cancelled and
 *   returned;
 * - the web customer screen (/api/qr/show, /api/qr/hide, and the page at / that shows it);
 * - the cloud web API that keeps the plugin's key (/api/internal/yandex-pay/code).
 * Each request is written to the console.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YandexPayServer
{
    public class Operation
    {
        public string sale_token;
        public decimal cost;
        public JToken cart;
        public string account_key;
        public string external_id;
        public DateTime expires;
        public string state = "pending";
        public decimal refunded;
        public readonly List<JToken> returns = new List<JToken>();
    }

    public class Server : IDisposable
    {
        public readonly ConcurrentDictionary<string, Operation> Operations = new ConcurrentDictionary<string, Operation>();
        public JObject Screen { get; private set; }
        public JObject Key { get; private set; } = new JObject { ["code"] = "", ["accountKey"] = "", ["revision"] = 0 };
        public string Address { get; }

        private readonly HttpListener listener = new HttpListener();
        private readonly JObject accounts = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json")));

        public Server(int port)
        {
            Address = $"http://localhost:{port}/";
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(Listen);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                HttpListenerRequest request = context.Request;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {body}");
                int status = 200;
                string reply, contentType = "application/json";
                try
                {
                    reply = request.HttpMethod == "GET" && request.Url.AbsolutePath == "/" ? Page() : Handle(request, body).ToString();
                    if (!reply.StartsWith("{") && !reply.StartsWith("["))
                        contentType = "text/html; charset=utf-8";
                }
                catch (Exception e)
                {
                    status = e is KeyNotFoundException ? 404 : 400;
                    reply = new JObject { ["error"] = e.Message }.ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JToken Handle(HttpListenerRequest request, string body)
        {
            JObject json = body.StartsWith("{") ? JObject.Parse(body) : new JObject();
            string path = request.Url.AbsolutePath;
            switch (request.HttpMethod + " " + path)
            {
                case "GET /s1/accounts":
                    return accounts[request.Headers["User-Token"] ?? ""] ?? throw new InvalidOperationException("Unknown user token");
                case "POST /s1/operation/create":
                    Operation created = new Operation
                    {
                        sale_token = Guid.NewGuid().ToString("N"),
                        cost = (decimal)json["cost"],
                        cart = json["cart"],
                        account_key = (string)json["account_key"],
                        external_id = (string)json["external_id"],
                        expires = DateTime.UtcNow.AddSeconds((double?)json["expiration"] ?? 600)
                    };
                    Operations[created.sale_token] = created;
                    return Reply(created, ("qrKey", Address + "pay/" + created.sale_token));
                case "GET /s1/operation/result":
                    Operation operation = Find(request.QueryString["sale_token"]);
                    if (operation.state == "pending")
                        return new JObject { ["status"] = 0, ["sale_token"] = operation.sale_token };
                    return new JObject
                    {
                        ["status"] = 1,
                        ["code"] = operation.state == "paid" ? 1 : 2,
                        ["result"] = operation.state == "paid",
                        ["sale_token"] = operation.sale_token,
                        ["data_pay"] = new JObject { ["cost"] = operation.cost }
                    };
                case "POST /s1/operation/cancel":
                    operation = Pending((string)json["sale_token"]);
                    operation.state = "cancelled";
                    return Reply(operation);
                case "POST /s1/operation/return":
                    operation = Find((string)json["sale_token"]);
                    decimal cost = (decimal)json["cost"];
                    if (operation.state != "paid")
                        throw new InvalidOperationException("Operation is not paid");
                    if (cost <= 0 || cost > operation.cost - operation.refunded)
                        throw new InvalidOperationException($"Return of {cost} exceeds the paid {operation.cost - operation.refunded}");
                    operation.refunded += cost;
                    operation.returns.Add(json["cart"]);
                    return Reply(operation);
                case "POST /api/qr/show":
                    Screen = json;
                    return new JObject { ["result"] = "shown" };
                case "POST /api/qr/hide":
                    Screen = null;
                    return new JObject { ["result"] = "hidden" };
                case "POST /api/internal/yandex-pay/code":
                    if ((int)json["revision"] > (int)Key["revision"])
                        Key = new JObject { ["code"] = json["code"], ["accountKey"] = json["accountKey"], ["revision"] = json["revision"] };
                    return Key;
            }
            if (request.HttpMethod == "GET" && path.StartsWith("/pay/"))
            {
                // The customer's phone opens the QR address and pays.
                Pending(path.Substring("/pay/".Length)).state = "paid";
                return new JObject { ["result"] = "paid" };
            }
            throw new KeyNotFoundException("No such method: " + path);
        }

        private Operation Find(string saleToken)
        {
            if (saleToken == null || !Operations.TryGetValue(saleToken, out Operation operation))
                throw new KeyNotFoundException("Unknown sale_token");
            if (operation.state == "pending" && DateTime.UtcNow > operation.expires)
                operation.state = "expired";
            return operation;
        }

        private Operation Pending(string saleToken)
        {
            Operation operation = Find(saleToken);
            if (operation.state != "pending")
                throw new InvalidOperationException("Operation is " + operation.state);
            return operation;
        }

        private static JObject Reply(Operation operation, params (string, string)[] fields)
        {
            JObject reply = new JObject { ["code"] = 1, ["sale_token"] = operation.sale_token };
            foreach ((string name, string value) in fields)
                reply[name] = value;
            return reply;
        }

        /// <summary>
        /// The customer screen as the customer sees it now.
        /// </summary>
        private string Page()
        {
            JToken data = Screen?["data"];
            string content = data == null
                ? "<p>QR-код не показан</p>"
                : $"<p>{WebUtility.HtmlEncode((string)data["text"])}</p><p>{data["sum"]} ₽</p><img src=\"{WebUtility.HtmlEncode((string)data["qr"])}\">";
            return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Экран покупателя</title></head><body>{content}</body></html>";
        }

        public void Dispose() => listener.Close();
    }
}
