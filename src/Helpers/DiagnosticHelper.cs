/*
 * Checks that both payment types the plugin relies on can be resolved. For each one that is
 * missing, it shows a five-second warning in the front UI. The two checks are independent, so two
 * warnings appear when neither type is found.
 */
using System;
using Resto.Front.Api.DralaVan.Constants;
using Resto.Front.Api.DralaVan.PaymentProcessors;

namespace Resto.Front.Api.DralaVan.Helpers {
    internal class DiagnosticHelper {
        public static void diagnosePlugin() {
            var evdarenPay = EvdarenPayPaymentProcessor.PaymentType;
            var evdarenDiscount = EvdarenDiscountPaymentProcessor.PaymentType;
            if (evdarenPay == null) {
                var message = string.Format("Payment type [{0}] not found", EvdarenPayPaymentProcessor.name);
                PluginContext.Operations.AddWarningMessage(message, CommonConstants.pluginName, TimeSpan.FromSeconds(5));
            } 

            if (evdarenDiscount == null) {
                var message = string.Format("Payment type [{0}] not found", EvdarenDiscountPaymentProcessor.name);
                PluginContext.Operations.AddWarningMessage(message, CommonConstants.pluginName, TimeSpan.FromSeconds(5));
            } 
        }
    }
}
