// Stand-in of the till: the services it hands to the plug-in (operations, notifications, log, dialogs), its back
// office, and the commands a person types. Its licence holds no module, so no payment system is ever registered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class Till : IOperationService, INotificationService, ICashChequePrintingNotification, ILog, IViewManager, IReceiptPrinter
    {
        public const string Usage = "Commands: add NAME PRICE [AMOUNT] [TAX%] | cash SUM | press CAPTION | menu CAPTION | show | close | quit";

        private static readonly int pluginModuleId = typeof(Resto.Front.Api.DralaVan.DralaVan).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;

        private readonly string staffPin;
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly TextWriter log;
        private readonly ICredentials credentials = new Credentials();
        private readonly List<PaymentType> paymentTypes = new List<PaymentType>
        {
            new PaymentType("Cash", PaymentTypeKind.Cash, null),
            new PaymentType("Evdaren Pay", PaymentTypeKind.External, "evdarenPay"),
            new PaymentType("Evdaren Discount", PaymentTypeKind.External, "evdarenDiscount")
        };
        private readonly Dictionary<Guid, Order> closedOrders = new Dictionary<Guid, Order>();
        private readonly List<Func<Guid, CashCheque>> chequePrintingHandlers = new List<Func<Guid, CashCheque>>();

        public readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> PaymentScreenButtons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        public readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> PluginsMenu = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();

        public Till(string staffPin, TextReader input, TextWriter output, TextWriter log)
        {
            this.staffPin = staffPin;
            this.input = input;
            this.output = output;
            this.log = log;
        }

        /// <summary>The one open order.</summary>
        public Order Order { get; private set; } = new Order();

        public void Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var rest = string.Join(" ", words.Skip(1));
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "add":
                        Order.Items.Add(new ProductItem(words[1], (Order.Items.Count + 1).ToString(), Number(words[2]),
                            words.Length > 3 ? Number(words[3]) : 1m, words.Length > 4 ? Number(words[4]) : (decimal?)null));
                        break;
                    case "cash":
                        Order.Payments.Add(new PaymentItem(paymentTypes[0], Number(words[1]), false, null));
                        break;
                    case "press" when PaymentScreenButtons.ContainsKey(rest):
                        PaymentScreenButtons[rest]((Order, this, this));
                        break;
                    case "menu" when PluginsMenu.ContainsKey(rest):
                        PluginsMenu[rest]((this, this));
                        break;
                    case "show":
                        Print(false);
                        break;
                    case "close":
                        Close();
                        break;
                    default:
                        output.WriteLine($"No such command or button: {line}. {Usage}");
                        break;
                }
            }
            catch (Exception ex)
            {
                output.WriteLine($"[error] till: {ex.Message}");
            }
        }

        private static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

        private void Print(bool cheque)
        {
            output.WriteLine($"Order {Order.Id:N}, total {Order.ResultSum:0.00}");
            foreach (var item in Order.Items.OfType<ProductItem>())
                output.WriteLine($"  {item.Product.Name} {item.Amount} x {item.Price:0.00} = {item.ResultSum:0.00}");
            foreach (var payment in Order.Payments)
                output.WriteLine(($"  paid {payment.Type.Name} {payment.Sum:0.00} " + (cheque ? "" : (payment.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData)).TrimEnd());
            if (!cheque)
                foreach (var data in Order.ExternalData)
                    output.WriteLine($"  {data.Key} = {data.Value}");
        }

        private void Close()
        {
            var external = Order.Payments.FirstOrDefault(payment => payment.IsExternal);
            if (external != null)
            {
                output.WriteLine($"[error] till: the order can't be closed: payment system '{GetPaymentSystemName(external.Type)}' is not registered");
                return;
            }

            var footers = chequePrintingHandlers.ToList().Select(handler => handler(Order.Id)?.AfterCheque).Where(footer => footer != null).ToList();
            output.WriteLine("----- cheque -----");
            Print(true);
            foreach (var footer in footers)
                foreach (var text in footer.DescendantsAndSelf().Where(e => !e.HasElements && e.Value.Length > 0))
                    output.WriteLine("  " + text.Value);
            output.WriteLine("------------------");
            closedOrders.Add(Order.Id, Order);
            Order = new Order();
        }

        #region IOperationService

        /// <summary>
        /// Always throws LicenseRestrictionException in this stub. The till instead registers the
        /// processor and returns a handle that unregisters it when disposed.
        /// </summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isPaymentSystemSilent) =>
            throw new LicenseRestrictionException($"Licence module {pluginModuleId} is not licensed: payment system '{paymentProcessor.PaymentSystemKey}' is not registered");

        public void AddErrorMessage(string message, string source) => output.WriteLine($"[error] {source}: {message}");

        public void AddNotificationMessage(string message, string source) => output.WriteLine($"[notification] {source}: {message}");

        /// <summary>
        /// The duration is ignored in this stub, while the till shows the notification for that
        /// long.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan duration) => AddNotificationMessage(message, source);

        /// <summary>
        /// The duration is ignored in this stub, as it is for notifications.
        /// </summary>
        public void AddWarningMessage(string message, string source, TimeSpan duration) => output.WriteLine($"[warning] {source}: {message}");

        public IOrder TryGetOrderById(Guid orderId) =>
            orderId == Order.Id ? Order : closedOrders.TryGetValue(orderId, out var order) ? order : null;

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new ArgumentException($"No order {orderId}");

        public string TryGetOrderExternalDataByKey(Guid orderId, string key) =>
            (TryGetOrderById(orderId) as Order)?.ExternalData.TryGetValue(key, out var value) == true ? value : null;

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            if (credentials != this.credentials)
                throw new AuthenticationException("The credentials were not issued by this till");
            ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public ICredentials AuthenticateByPin(string pin) =>
            pin == staffPin ? credentials : throw new AuthenticationException("No staff member has this PIN");

        public IEnumerable<IPaymentType> GetPaymentTypes() => paymentTypes;

        public string GetPaymentSystemName(IPaymentType paymentType) => ((PaymentType)paymentType).PaymentSystemName;

        public IDisposable AddButtonToPaymentScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry)
        {
            PaymentScreenButtons.Add(caption, callback);
            return Disposable.Create(() => PaymentScreenButtons.Remove(caption));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            PluginsMenu.Add(caption, callback);
            return Disposable.Create(() => PluginsMenu.Remove(caption));
        }

        #endregion

        #region Notifications and log

        public ICashChequePrintingNotification CashChequePrinting => this;

        /// <summary>
        /// Never emits in this stub, unlike the till, whose stream reports changes to orders.
        /// </summary>
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => Observable.Never<EntityChangedEventArgs<IOrder>>();

        public IDisposable Subscribe(Func<Guid, CashCheque> handler)
        {
            chequePrintingHandlers.Add(handler);
            return Disposable.Create(() => chequePrintingHandlers.Remove(handler));
        }

        public void Info(string message) => log.WriteLine("INFO  " + message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void Warn(string message) => log.WriteLine("WARN  " + message);

        public void Error(string message) => log.WriteLine("ERROR " + message);

        #endregion

        #region Dialogs: the text is printed, the answer is the next input line (an empty line cancels)

        private string Ask(string prompt)
        {
            output.WriteLine(prompt);
            var answer = input.ReadLine()?.Trim();
            return string.IsNullOrEmpty(answer) ? null : answer;
        }

        public void ChangeProgressBarMessage(string message) => output.WriteLine($"[progress] {message}");

        public void ShowOkPopup(string title, string message) => output.WriteLine($"[popup] {title}: {message}");

        public bool ShowYesNoPopup(string title, string message) =>
            Ask($"[yes/no] {title}: {message}")?.StartsWith("y", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Every argument but the title is ignored in this stub, and the only results are a string
        /// or null. The till's dialog can also give card, barcode or number results when those
        /// inputs are enabled.
        /// </summary>
        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableKeyboard, int maxLength, bool capitalize, bool isMultiline, bool enableCardSlider, bool enableBarcode)
        {
            var text = Ask($"[input] {title}");
            return text == null ? null : new StringInputDialogResult(text);
        }

        public int ShowChooserPopup(string title, IList<string> items) => items.IndexOf(Ask($"[choose] {title}: {string.Join(" | ", items)}"));

        public string ShowKeyboard(string title, string initialText, bool enableKeyboard, int maxLength, bool capitalize, bool isPassword) => Ask($"[input] {title}");

        #endregion

        private sealed class Credentials : ICredentials
        {
        }
    }
}
