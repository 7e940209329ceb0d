/*
 * Builds the text printed after a cash cheque. For each payment item that
 * PaymentItemHelper.getDralaVanItemsFromOrder finds in the order, it prints the payment name and
 * transaction id of that item's first detail that has no cancelDetails.
 */
using System;
using System.Linq;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.DralaVan.Helpers;
using Resto.Front.Api.DralaVan.PaymentProcessors;
using System.Xml.Linq;

namespace Resto.Front.Api.DralaVan.Listeners
{
    sealed class ChequeListener
    {
        [CanBeNull]
        public static CashCheque OnCashChequePrinting(Guid orderId)
        {
            var result = new CashCheque();
            var order = PluginContext.Operations.GetOrderById(orderId);

            var dralaVanItems =
                PaymentItemHelper.getDralaVanItemsFromOrder(order);

            // Nested "left" elements, one line per payment item; items whose details are all
            // cancelled are dropped by the null filter.
            result.AfterCheque = new XElement("left",
                    dralaVanItems
                        .Select(paymentItem => PaymentItemDataSerializer.getPaymentItemData(paymentItem).details
                            .Where(detail => detail.cancelDetails == null)
                            .FirstOrDefault())
                        .Where(paymentDetail => paymentDetail != null)
                        .Select(paymentDetail =>
                            {
                                var transactionId = paymentDetail.persistentParam.transactionId;

                                return new XElement("left", string.Format("{0} transactionId: {1}",
                                    paymentDetail.getPaymentName(),
                                    transactionId));
                            }
                        ));

            return result;
        }
    }
    
}
