/*
 * Looks up order payments by payment type Id, splitting them into the plugin's two payment types
 * and all other payments.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.DralaVan.PaymentProcessors;

namespace Resto.Front.Api.DralaVan.Helpers {
    internal class PaymentItemHelper {
        public static IPaymentItem getPaymentItemFromOrder(IOrder order, IPaymentType paymentType) {
            // When several payments share the type, the last one in order.Payments wins.
            return order.Payments.LastOrDefault(x => x.Type.Id == paymentType.Id);
        }

        public static IEnumerable<IPaymentItem> getDralaVanItemsFromOrder(IOrder order) {
            var evdarenPay = EvdarenPayPaymentProcessor.PaymentType;
            var evdarenDiscount = EvdarenDiscountPaymentProcessor.PaymentType;
            // Matches either plugin payment type.
            return order.Payments.Where(x => x.Type.Id == evdarenPay.Id || x.Type.Id == evdarenDiscount.Id);
        }

        /// <summary>
        /// The exact complement of getDralaVanItemsFromOrder, so the two together cover every
        /// payment on the order.
        /// </summary>
        public static IEnumerable<IPaymentItem> getNonDralaVanItemsFromOrder(IOrder order) {
            var evdarenPay = EvdarenPayPaymentProcessor.PaymentType;
            var evdarenDiscount = EvdarenDiscountPaymentProcessor.PaymentType;
            return order.Payments.Where(x => x.Type.Id != evdarenPay.Id && x.Type.Id != evdarenDiscount.Id);
        }
    }
}
