// Replacement of the Evdaren ePOS service: answers <service> documents posted over HTTP by its own rules, computed
// from each request, and remembers the baskets and transactions it has seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace EvdarenServer
{
    public sealed class EvdarenService
    {
        private readonly string prefix;
        private readonly string clientId;
        private readonly string apiKey;
        private readonly TextWriter output;
        private HttpListener listener;

        /// <summary>Basket id → registered.</summary>
        public readonly Dictionary<string, bool> Baskets = new Dictionary<string, bool>();
        public readonly Dictionary<string, Transaction> Transactions = new Dictionary<string, Transaction>();

        public EvdarenService(string prefix, string clientId, string apiKey, TextWriter output)
        {
            this.prefix = prefix;
            this.clientId = clientId;
            this.apiKey = apiKey;
            this.output = output;
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start(listener);
        }

        public void Stop() => listener.Close();

        private void Serve(object state)
        {
            var listener = (HttpListener)state;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) // stopped
                {
                    return;
                }
                string request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = reader.ReadToEnd();
                var answer = Encoding.UTF8.GetBytes(Answer(request).ToString());
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public XElement Answer(string requestText)
        {
            XElement request;
            try
            {
                request = XElement.Parse(requestText);
            }
            catch (XmlException)
            {
                return Reply(null, "BPEXC_171");
            }
            var action = (string)request.Element("action");
            var handlers = new Dictionary<string, Func<string, XElement, XElement>>
            {
                { "payment_authorisation", Authorise },
                { "reversal_authorisation", Reverse },
                { "basket_registration", Register }
            };
            if (action == null || !handlers.TryGetValue(action, out var handle))
                return Reply(action, "BPEXC_171");
            if ((string)request.Element("apiKey") != apiKey)
                return Reply(action, "BPEXC_173");
            if ((string)request.Element("clientId") != clientId)
                return Reply(action, "BPEXC_174");
            try
            {
                return handle(action, request);
            }
            catch (FormatException)
            {
                return Reply(action, "BPEXC_171");
            }
        }

        // 4040…: each item's totalToPay is paid. 4041DD…: DD percent of it is a discount (00: loyalty only).
        private XElement Authorise(string action, XElement request)
        {
            var barcode = (string)request.Element("detail")?.Element("barcode");
            if (string.IsNullOrEmpty(barcode))
                return Reply(action, "BPEXC_183");
            var match = Regex.Match(barcode, @"^404(0|1(\d\d))\d*$");
            if (!match.Success)
                return Reply(action, "BPEXC_150");
            var percent = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : (int?)null;

            var items = (request.Element("detail").Element("basket")?.Elements("item") ?? Enumerable.Empty<XElement>())
                .Select(item =>
                {
                    var totalToPay = (decimal?)item.Element("totalToPay") ?? 0m;
                    var amount = percent == null ? totalToPay : 0m;
                    var discount = percent == null ? 0m : Math.Round(totalToPay * percent.Value / 100m, 2);
                    return new
                    {
                        amount,
                        discount,
                        element = new XElement("item",
                            new XElement("lineNo", (string)item.Element("lineNo")),
                            new XElement("quantity", decimal.ToInt32(Math.Round((decimal?)item.Element("quantity") ?? 0m))),
                            Amounts(amount, discount))
                    };
                }).ToList();

            var basketId = (string)request.Element("persistentParam")?.Element("basketId");
            if (string.IsNullOrEmpty(basketId))
                basketId = NewId();
            if (!Baskets.ContainsKey(basketId))
                Baskets[basketId] = false;
            var transaction = new Transaction
            {
                BasketId = basketId,
                Amount = items.Sum(item => item.amount),
                Discount = items.Sum(item => item.discount)
            };
            var transactionId = NewId();
            Transactions[transactionId] = transaction;

            return Reply(action, percent == null ? "M_200" : percent == 0 ? "M_210" : "M_211",
                new XElement("detail", Created(), Amounts(transaction.Amount, transaction.Discount), new XElement("basket", items.Select(item => item.element))),
                basketId, transactionId);
        }

        private XElement Reverse(string action, XElement request)
        {
            var transactionId = (string)request.Element("persistentParam")?.Element("transactionId");
            if (transactionId == null || !Transactions.TryGetValue(transactionId, out var transaction))
                return Reply(action, "BPEXC_001");
            if (transaction.Reversed)
                return Reply(action, "BPEXC_186");
            transaction.Reversed = true;
            return Reply(action, "M_204", new XElement("detail", Created(), Amounts(transaction.Amount, transaction.Discount)),
                transaction.BasketId, NewId());
        }

        private XElement Register(string action, XElement request)
        {
            var basketId = (string)request.Element("persistentParam")?.Element("basketId");
            if (basketId == null || !Baskets.TryGetValue(basketId, out var registered))
                return Reply(action, "BPEXC_182");
            if (registered)
                return Reply(action, "BPEXC_190");
            Baskets[basketId] = true;
            return Reply(action, "M_212", null, basketId, null);
        }

        private XElement Reply(string action, string messageId, XElement detail = null, string basketId = null, string transactionId = null)
        {
            output.WriteLine($"{action ?? "(not a request)"} -> {messageId}" +
                (basketId == null ? "" : $" basket {basketId}") + (transactionId == null ? "" : $" transaction {transactionId}"));
            return new XElement("service",
                new XElement("result", new XElement("messageId", messageId)),
                detail,
                detail == null ? null : new XElement("persistentParam",
                    new XElement("basketId", basketId), new XElement("transactionId", transactionId)));
        }

        private static XElement[] Amounts(decimal amount, decimal discount) => new[]
        {
            new XElement("amountAuthorised", amount),
            new XElement("discountAuthorised", discount),
            new XElement("prepaymentAuthorised", 0m)
        };

        private static XElement Created() => new XElement("createdDate", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));

        private static string NewId() => Guid.NewGuid().ToString("N");

        public sealed class Transaction
        {
            public string BasketId;
            public decimal Amount;
            public decimal Discount;
            public bool Reversed;
        }
    }
}
