using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;

using Resto.Front.Api.Attributes;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Payments;

using Resto.Front.Api.DralaVan.PaymentProcessors;
using Resto.Front.Api.DralaVan.Helpers;
using Resto.Front.Api.DralaVan.Listeners;
using Resto.Front.Api.DralaVan.Screens;
using Resto.Front.Api.DralaVan.Constants;

namespace Resto.Front.Api.DralaVan
{
    [PluginLicenseModuleId(21016318)]
    public sealed class DralaVan : IFrontPlugin
    {
        // 1 способ оплаты, 2 способ скидки
        public readonly IPaymentType evdarenPay;
        public readonly IPaymentType evdarenDiscount;

        //Список подписок, плагин должен сам очищать этот список при выключении
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        // На печать чека подписываемся один раз, сколько бы способов оплаты ни зарегистрировалось
        private bool chequePrintingSubscribed;


        /// <summary>
        /// Order matters: the payment systems are registered first, and every disposable is pushed
        /// onto one stack so Dispose releases them in reverse order of creation.
        /// </summary>
        public DralaVan()
        {
            var evdarenPay = new EvdarenPayPaymentProcessor();
            var evdarenDiscount = new EvdarenDiscountPaymentProcessor();

            // The cheque-printing subscription is made after the first registration that succeeds,
            // so a license refusal for the first system does not stop the second from subscribing.
            RegisterPaymentSystem(evdarenPay);
            RegisterPaymentSystem(evdarenDiscount);

            DiagnosticHelper.diagnosePlugin();

            // Screens
            subscriptions.Push(new OrderBillScreen());

            // Confirgurer of the parameters
            ConfigurationHelper.CheckForCredentials();
        }

        public void Dispose()
        {
            // The stack empties last-in first-out, so the screen goes before the payment
            // registrations and their processors.
            while (subscriptions.Any())
            {
                var subscription = subscriptions.Pop();
                try
                {
                    // RemotingException is swallowed so that one subscription whose host context
                    // is already gone does not stop the remaining ones from being released.
                    subscription.Dispose();
                }
                catch (RemotingException)
                {
                    // PluginContext operations will fails after PluginContext dispose via RemotingException
                    // (GetPaymentSystemName, ...)
                }
            }
            PluginContext.Log.InfoFormat("{0} stopped", CommonConstants.pluginName);
        }


        // регистрируем каждый способ оплаты, предоставляемый плагином, в системе
        private void RegisterPaymentSystem(IBasePaymentProcessor paymentProcessor)
        {
            // The processor is pushed before registration so that it is disposed even when
            // registration throws.
            subscriptions.Push(paymentProcessor);

            try
            {
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                return; // Exit if license doesn't allow to register this payment system
            }
            catch (PaymentSystemRegistrationException ex)
            {
                var msg = $"Payment system '{paymentProcessor.PaymentSystemKey}': '{paymentProcessor.PaymentSystemName}' wasn't registered. Reason: {ex.Message}";

                PluginContext.Log.Warn(msg);
                return; // Exit if the payment system couldn't be registered
            }

            // The flag is set only after a successful registration, so the handler is subscribed
            // once at most.
            if (chequePrintingSubscribed)
                return;
            chequePrintingSubscribed = true;

            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(ChequeListener.OnCashChequePrinting));
        }
    }
}
