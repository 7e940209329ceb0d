using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.DralaVan.PaymentProcessors
{
    /// <summary>
    /// Base for both payment systems. Every IPaymentProcessor member only logs; only Pay,
    /// ReturnPayment and OnPaymentAdded can be overridden. Subclasses must set paymentSystemKey and
    /// paymentSystemName in their constructors, because registration reads them through
    /// PaymentSystemKey and PaymentSystemName. Each processor is also pushed onto the plugin's
    /// subscription stack, so Dispose runs at plugin shutdown.
    /// </summary>
    abstract class IBasePaymentProcessor : IPaymentProcessor, IDisposable
    {
        // Уникальный идентификатор типа оплаты.
        // Используется в свойстве PaymentSystemKey интерфейса IExternalPaymentProcessor.
        protected string paymentSystemKey;

        // Системное имя типа оплаты (выводится на английском)
        protected string paymentSystemName;

        // Свойства интерфейса IExternalPaymentProcessor.
        // Просто возвращают значения, заданные в константах пакетов
        public string PaymentSystemKey => paymentSystemKey;

        /// <summary>
        /// Both values stay null until a derived constructor assigns them.
        /// </summary>
        public string PaymentSystemName => paymentSystemName;


        #region IPaymentProcessor members

        /// <summary>
        /// Признак того, что можно совершить оплату данным методом без взаимодействия с пользователем.
        ///
        /// <param name="sum">Сумма платежа.</param>
        /// <param name="orderId">ID заказа.</param>
        /// <param name="paymentTypeId">ID типа оплаты.</param>
        /// <param name="context">контейнер для обмена данными между плагином и RMS для короткоживущих объектов или для создания связки нескольких плагинов. Для безопасной передачи внутри плагина данных между сессиями оплаты рекомендуется использовать кэш-контейнер.</param>
        /// <remarks>Параметры order, paymentItem, cashier, operationService, printer, viewManager остаются для обратной совместимости. Внутри необходимо использовать context для получения данной информации. </remarks>
        /// </summary>
        /// <returns></returns>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always false, so the processor never reports that it can pay without user
            // interaction.
            return false;
        }


        /// <summary>
        /// Метод, вызываемый перед платежом - сбор данных для оплаты
        /// Для каждой системы оплаты вызывается не чаще, чем один раз для одного заказа
        /// <param name="orderId">ID заказа.</param>
        /// <param name="paymentTypeId">ID типа оплаты.</param>
        /// <param name="cashier">Пользователь, совершающий операцию по оплате заказа.</param>
        /// <param name="printer">Принтер, к которому идёт подключение.</param>
        /// <param name="viewManager">Интерфейс для взаимодействия с пользователем через UI.</param>
        /// <param name="context">контейнер для обмена данными между плагином и RMS для короткоживущих объектов или для создания связки нескольких плагинов. Для безопасной передачи внутри плагина данных между сессиями оплаты рекомендуется использовать кэш-контейнер.</param>

        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // No data is collected before Pay. Subclasses read everything they need from the order
            // at payment time.
            PluginContext.Log.Info("CollectData");
        }

        #region IDisposable members

        public void Dispose()
        {
            // Nothing is released here; the log line is the only effect. The caller swallows a
            // RemotingException if this runs after the plugin context is gone.
            PluginContext.Log.Info("Dispose");
        }

        #endregion

        /// <summary>
        /// Метод, вызываемый при аварийной отмене платежа.
        /// Платеж мог быть уже совершён на сервере, отменить его следует настолько тщательно, насколько это возможно,
        /// поскольку именно этот метод вызывается при остановке RMS, при случаях, когда окно оплаты закрывается без возвращения результата оплаты на сервер
        /// или при возникновении других нештатных ситуаций. Функциональность совпадает с ReturnPayment с той разницей,
        /// что ReturnPayment вызывается при штатной, в том числе и ручной, отмене платежа пользователем, аварийная же отмена -- при нештатных обстоятельствах.
        /// Для каждого платежа вызывается не чаще, чем один раз.
        ///
        /// При этом следует своевременно вывести уведомление пользователю о том, что требуется отменить транзакцию вручную на внешнем оборудовании,
        /// поскольку при нормальном состоянии системы уведомление выводится только по требованию пользователя (для сокращения времени обработки клиентов в очереди).
        /// А при нештатной ситуации необходимо, чтобы пользователь узнал, что сейчас нужно выполнить отмену транзакции. Для отображения уведомлений есть набор функций в viewManager.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId">orderId == null означает транзакцию возврата за пределами системы</param>
        /// <param name="paymentTypeId">ID типа оплаты.</param>
        /// <param name="transactionId">уникальный номер транзакции возврата.</param>
        /// <param name="pointOfSale">Точка продажи, в которой продаем.</param>
        /// <param name="cashier">Пользователь, совершающий операцию по оплате заказа.</param>
        /// <param name="printer">Принтер, к которому идёт подключение.</param>
        /// <param name="viewManager">Интерфейс для взаимодействия с пользователем через UI.</param>
        /// <param name="context">контейнер для обмена данными между плагином и RMS для короткоживущих объектов или для создания связки нескольких плагинов. Для безопасной передачи внутри плагина данных между сессиями оплаты рекомендуется использовать кэш-контейнер.</param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only logs. No reversal request is sent to the wallet service, and nothing is shown
            // through viewManager.
            PluginContext.Log.Info("EmergencyCancelPayment");
        }

        /// <summary>
        /// Метод, вызываемый при аварийной отмене платежа из чистого плагина
        /// Для каждого платежа вызывается не чаще, чем один раз
        ///
        /// Platеж мог быть уже совершён на сервере, отменить его следует настолько тщательно, насколько это возможно,
        /// поскольку именно этот метод вызывается при остановке RMS, при случаях, когда окно оплаты закрывается без возвращения результата оплаты на сервер
        /// или при возникновении других нештатных ситуаций. Функциональность совпадает с ReturnPayment с той разницей,
        /// что ReturnPayment вызывается при штатной, в том числе и ручной, отмене платежа пользователем, аварийная же отмена -- при нештатных обстоятельствах.
        /// Для каждого платежа вызывается не чаще, чем один раз.
        ///
        /// При этом следует своевременно вывести уведомление пользователю о том, что требуется отменить транзакцию вручную на внешнем оборудовании,
        /// поскольку при нормальном состоянии системы уведомление выводится только по требованию пользователя (для сокращения времени обработки клиентов в очереди).
        /// А при нештатной ситуации необходимо, чтобы пользователь узнал, что сейчас нужно выполнить отмену транзакции. Для отображения уведомлений есть набор функций в viewManager.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId">orderId == null означает транзакцию возврата за пределами системы</param>
        /// <param name="paymentTypeId">ID типа оплаты.</param>
        /// <param name="transactionId">уникальный номер транзакции возврата.</param>
        /// <param name="pointOfSale">Точка продажи, в которой продаем.</param>
        /// <param name="cashier">Пользователь, совершающий операцию по оплате заказа.</param>
        /// <param name="printer">Принтер, к которому идёт подключение.</param>
        /// <param name="viewManager">Интерфейс для взаимодействия с пользователем через UI.</param>
        /// <param name="context">контейнер для обмена данными между плагином и RMS для короткоживущих объектов или для создания связки нескольких плагинов. Для безопасной передачи внутри плагина данных между сессиями оплаты рекомендуется использовать кэш-контейнер.</param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Only logs, like EmergencyCancelPayment; no reversal is attempted.
            PluginContext.Log.Info("EmergencyCancelPaymentSilently");
        }

        /// <summary>
        /// Neither processor overrides this, so adding a payment triggers nothing beyond the log
        /// line.
        /// </summary>
        public virtual void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPaymentAdded");
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPreliminaryPaymentEditing");
            // Always false, for either payment system.
            return false;
        }

        /// <summary>
        /// Overrides signal a rejected payment by throwing PaymentActionFailedException; returning
        /// normally accepts it.
        /// </summary>
        public virtual void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Pay");
        }

        /// <summary>
        /// Only logs. CanPaySilently always returns false for these processors.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently");
        }

        /// <summary>
        /// The discount processor does not override this, so returning a discount payment only logs
        /// and contacts no external service.
        /// </summary>
        public virtual void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPayment");
        }

        /// <summary>
        /// Only logs; no refund is attempted for returns without an order.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            PluginContext.Log.Info("ReturnPaymentWithoutOrder");
        }

        #endregion
    }
}
