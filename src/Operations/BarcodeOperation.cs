/*
 * Handles a barcode scanned on the order bill screen. It either reverses an existing Evdaren Pay
 * payment after the user confirms, or starts a new payment authorization, both through
 * APIOperation.
 */
using System;
using System.Linq;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Resto.Front.Api.DralaVan.Helpers;
using Resto.Front.Api.DralaVan.PaymentProcessors;

namespace Resto.Front.Api.DralaVan.Operations
{
    /// <summary>
    /// Common functions to resolve the  payment barcode
    /// </summary>
    public static class BarcodeOperation
    {
        public static void ResolveBarcodeFromOrderBillScreen(string barcode, IOperationService operationService, IViewManager viewManager, IOrder order)
        {
            // Validate the scanned data to authorize a transaction
            if (barcode == null || barcode.Length <= 0) return;

            // Null when the order holds no payment item of EvdarenPayPaymentProcessor.PaymentType.
            var paymentItemExists = PaymentItemHelper.getPaymentItemFromOrder(order, EvdarenPayPaymentProcessor.PaymentType);

            // Cancel the last payment if we encounter a cancellation QR
            if (barcode.StartsWith("4040") && paymentItemExists != null)
            {
                // fetch the last payment item detail
                var paymentItemDetails = PaymentItemDataSerializer.getPaymentItemData(paymentItemExists).details
                    .Where(detail => detail.cancelDetails == null).ToList();

                // Only details without cancelDetails count. If all are cancelled, no such payment
                // item exists, or the barcode does not start with "4040", control falls through to
                // a new authorization.
                if (paymentItemDetails.Any())
                {
                    if (!viewManager.ShowYesNoPopup("Oops",
                        "You've already attached payment type Evdaren Pay. \n Would you like to cancel previous payment?"))
                    {
                        // Declining the popup ends the scan without reversing or authorizing
                        // anything.
                        return;
                    }

                    // The first detail without cancelDetails is the one reversed.
                    APIOperation.reversalAuthorization(barcode, paymentItemDetails.First(), operationService,
                        viewManager, order, false);
                    return;
                }
            }

            APIOperation.paymentAuthorization(barcode, operationService, viewManager, order);
        }
    }
}
