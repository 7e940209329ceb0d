/*
 * Handles the Evdaren wallet payment type: paying registers the order's basket with the Evdaren
 * API, and refunding reverses it after the cashier scans a wallet QR code. The POS reaches both
 * through the IBasePaymentProcessor overrides, and PaymentType lets other processors find this
 * payment type among an order's payments by matching its system key.
 */
using System;
using System.Linq;

using Resto.Front.Api.DralaVan.Constants;
using Resto.Front.Api.DralaVan.Helpers;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.DralaVan.Operations;

namespace Resto.Front.Api.DralaVan.PaymentProcessors
{
    sealed class EvdarenPayPaymentProcessor : IBasePaymentProcessor
    {
        // Уникальный идентификатор типа оплаты.
        // Используется в свойстве PaymentSystemKey интерфейса IExternalPaymentProcessor.
        static string key = "evdarenPay";
        public static string name = CommonConstants.evdarenPay;

        public EvdarenPayPaymentProcessor()
        {
            this.paymentSystemKey = key;
            this.paymentSystemName = name;
        }

        public override void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.InfoFormat("ReturnPayment {0}", orderId);

            PluginContext.Log.Info("ReturnPayment MAIN");

            PluginContext.Log.InfoFormat("Data {0}", context.GetCustomData());

            // The refund is built only from the details stored in the payment's custom data;
            // details that already carry cancelDetails were reversed earlier and are skipped.
            var lastPaymentItemDetailProducts = PaymentItemDataSerializer.getPaymentItemData(context.GetCustomData()).details
                .Where(detail => detail.cancelDetails == null).ToList();

            PluginContext.Log.Warn("REFUND ALL DETAILS: " + Newtonsoft.Json.JsonConvert.SerializeObject(lastPaymentItemDetailProducts));

            var refundPaymentItemDetailProduct = lastPaymentItemDetailProducts.LastOrDefault();

            // With zero uncancelled details the refund fails. With several, the last one carries
            // every item of all of them, e.g. details holding 2, 1 and 4 items give one reversal
            // of 7 items. With exactly one, it is used unchanged.
            if (lastPaymentItemDetailProducts.Count() != 1)
            {
                if (refundPaymentItemDetailProduct == null)
                    throw new PaymentActionFailedException($"{paymentSystemName} can't be cancelled because it doesn't have any payment details.");

                refundPaymentItemDetailProduct.items = lastPaymentItemDetailProducts.SelectMany(w => w.items).ToList();
            }

            PluginContext.Log.Warn("REFUND CHOOSE ITEM: " + Newtonsoft.Json.JsonConvert.SerializeObject(refundPaymentItemDetailProduct));

            var popupResult = viewManager.ShowExtendedKeyboardDialog("Please scan QR from Evdaren Wallet", "", true, int.MaxValue, false, false, false, true);
            var barcodeFromPaymentScreen = KeyboardHelper.GetExtendedKeyboardPopupResult(popupResult);

            var internalOrder = PluginContext.Operations.TryGetOrderById(Guid.Parse($"{orderId}"));

            // Manage the reversal
            if (!APIOperation.reversalAuthorization(barcodeFromPaymentScreen, refundPaymentItemDetailProduct, PluginContext.Operations, viewManager, internalOrder, true))
            {
                // A false result from the reversal is reported to the POS as a cancelled refund
                // rather than a failure.
                throw new PaymentActionCancelledException();
            }
        }


        public override void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info(key + " :: EvdarenPayPaymentProcessor.Start");

            (string error, bool resultOfRegistration) = APIOperation.BasketRegistration(order, null);

            // Registration always starts a fresh basket, passing no basket id, and a failure
            // aborts the payment with the API's error text.
            if (!resultOfRegistration)
                throw new PaymentActionFailedException(error);

            PluginContext.Log.Info(key + " :: Регистрация корзины заверешена");

            PluginContext.Log.Info(key + " :: EvdarenPayPaymentProcessor.End");
        }

        /// <summary>
        /// Evaluated on every access: the first external payment type whose registered system name
        /// equals key, or null if none is set up.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetPaymentTypes().FirstOrDefault(w => w.Kind == PaymentTypeKind.External && PluginContext.Operations.GetPaymentSystemName(w) == key);
    }
}
