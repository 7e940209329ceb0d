using System;
using System.Linq;

using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.DralaVan.Constants;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.DralaVan.Operations;

namespace Resto.Front.Api.DralaVan.PaymentProcessors
{
    /// <summary>
    /// Discount payment system. It registers the order basket either when the discount is paid or,
    /// for flagged orders, when the cash cheque is printed.
    /// </summary>
    sealed class EvdarenDiscountPaymentProcessor : IBasePaymentProcessor
    {
        // Уникальный идентификатор типа оплаты.
        // Используется в свойстве PaymentSystemKey интерфейса IExternalPaymentProcessor.
        static string key = "evdarenDiscount";

        public static string name = CommonConstants.evdarenDiscount;

        /// <summary>
        /// Order external data key. Only a value equal to "true", compared case-insensitively,
        /// enables basket registration at cheque printing.
        /// </summary>
        public const string NullableRegisterBasket = "EVDAREN_NEED_TO_REGISTER";
        /// <summary>
        /// Order external data key holding an existing basket id, which is passed to registration
        /// so the basket is reused rather than created again.
        /// </summary>
        public const string BasketId = "EVDAREN_BASKET_ID";

        public EvdarenDiscountPaymentProcessor()
        {
            this.paymentSystemKey = key;
            this.paymentSystemName = name;
        }

        public override void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.Start");

            // PaymentType performs a fresh lookup over all payment types on every access.
            IPaymentType evdarenPayPaymentType = EvdarenPayPaymentProcessor.PaymentType;

            // Если оплата EvdaRen была произведена, а затем удалена, то не регистрируем корзину
            if (order.Payments.FirstOrDefault(w => w.Type.Id == evdarenPayPaymentType.Id) != null) // Проверить, была ли ранее зарегистрированная оплата
            {
                PluginContext.Log.Info(key + " :: Регистрация корзины не требуется");
                PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.End");
                return;
            }

            (string error, bool resultOfRegistration) = APIOperation.BasketRegistration(order, null);

            // Throwing here makes the host reject the payment and show the error text.
            if (!resultOfRegistration)
                throw new PaymentActionFailedException(error);

            PluginContext.Log.Info(key + " :: Регистрация корзины заверешена");

            PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.End");
        }

        /// <summary>
        /// Runs from the cheque-printing callback. It never throws on a registration failure and
        /// only logs it, so printing continues.
        /// </summary>
        public void TryRegisterBasket(Guid orderId)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);

            PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.Nullable.Start");

            IPaymentType evdarenPayPaymentType = EvdarenPayPaymentProcessor.PaymentType;

            // Если оплата EvdaRen была произведена, а затем удалена, то не регистрируем корзину
            if (order.Payments.FirstOrDefault(w => w.Type.Id == evdarenPayPaymentType.Id || w.Type.Id == PaymentType.Id) != null) // Проверить, была ли ранее зарегистрированная оплата
            {
                PluginContext.Log.Info(key + " :: Регистрация корзины не требуется");
                PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.Nullable.End");
                return;
            }

            string flagString = PluginContext.Operations.TryGetOrderExternalDataByKey(orderId, NullableRegisterBasket);
            // A missing value means the order is not flagged.
            bool flag = flagString == null ? false : flagString.ToLower() == "true";

            if (!flag)
            {
                PluginContext.Log.Info(key + " :: Регистрация корзины не требуется");
                PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.Nullable.End");
                return;
            }

            // If basket has been already initiated, we don't need to re-create the basket and continue working
            string basketId = PluginContext.Operations.TryGetOrderExternalDataByKey(order.Id, BasketId);

            (string error, bool resultOfRegistration) = APIOperation.BasketRegistration(order, basketId);

            // If there's a problem with the registration of the basket, then we need to discard the operation because the cashier will be infomred for the problem by POS
            if (!resultOfRegistration)
            {
                PluginContext.Log.Info(key + " :: Ошибка регистрации корзины: " + error);
                PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.Nullable.End");
                return;
            }

            PluginContext.Log.Info(key + " :: Регистрация корзины заверешена");

            PluginContext.Log.Info(key + " :: EvdarenDiscountPaymentProcessor.Nullable.End");
        }

        /// <summary>
        /// Matches on the registered system name among External payment types only, and yields null
        /// when none carries this key.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetPaymentTypes().FirstOrDefault(paymentType => paymentType.Kind == PaymentTypeKind.External && PluginContext.Operations.GetPaymentSystemName(paymentType) == key);
    }
}
