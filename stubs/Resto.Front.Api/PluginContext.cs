// Stand-in of the till's plug-in API library (Resto.Front.Api): what the till hands to a plug-in.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The till's services for the loaded plug-in; the till sets them before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isPaymentSystemSilent);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        void AddNotificationMessage(string message, string source, TimeSpan duration);
        void AddWarningMessage(string message, string source, TimeSpan duration);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(Guid orderId, string key);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        ICredentials AuthenticateByPin(string pin);
        IEnumerable<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemName(IPaymentType paymentType);
        IDisposable AddButtonToPaymentScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
    }

    public interface INotificationService
    {
        ICashChequePrintingNotification CashChequePrinting { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    /// <summary>Raised while an order's cheque is printed; a handler may return a cheque part to print, or null.</summary>
    public interface ICashChequePrintingNotification
    {
        IDisposable Subscribe(Func<Guid, CashCheque> handler);
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
    }

    /// <summary>A payment system of a plug-in; the till calls it when an order is paid or a payment returned.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();
    }
}
