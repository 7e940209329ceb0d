/*
 * Models the JSON stored on a plugin payment item. It holds a list of details, one per applied
 * barcode, and each detail has per-product amounts and an optional cancellation record.
 * getItemsPrice folds every non-cancelled detail into per-itemId totals of amount, discount and
 * prepayment. The sum methods then add those totals up further.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.DralaVan.Helpers {
    [Serializable]
    internal class PaymentItemData {
        public List<PaymentItemDetail> details = new List<PaymentItemDetail>();

        /// <summary>
        /// Adds all three parts, so getSum always equals getDiscountSum plus getPaymentSum over the
        /// same details.
        /// </summary>
        public decimal getSum() {
            return getItemsPrice(this).Values.Aggregate(0m, (acc, x) => acc + x.amount + x.discount + x.prepayment);
        }

        public decimal getDiscountSum() {
            return getItemsPrice(this).Values.Aggregate(0m, (acc, x) => acc + x.discount);
        }

        public decimal getPaymentSum() {
            return getItemsPrice(this).Values.Aggregate(0m, (acc, x) => acc + x.amount + x.prepayment);
        }

        /// <summary>
        /// Skips cancelled details and every detail whose barcode equals the exception's barcode,
        /// then sums per itemId. Example: detail A has item x with amount 5, and detail B has item
        /// x with amount 3 and discount 2. The result for x is amount 8, discount 2; with B's
        /// barcode as the exception, x has amount 5 only.
        /// </summary>
        public static Dictionary<string, IPaymentAmount> getItemsPrice(PaymentItemData paymentItemData, PaymentItemDetail paymentItemDetailException = null) {
            var productSums = new Dictionary<string, IPaymentAmount>();
            foreach (var paymentItemDetail in paymentItemData.details
                .Where(paymentItemDetail => !(paymentItemDetail.cancelDetails != null || 
                                              paymentItemDetailException != null && paymentItemDetailException.barcode == paymentItemDetail.barcode))) {
                foreach (var product in paymentItemDetail.items) {
                    if (productSums.ContainsKey(product.itemId)) {
                        var tempItem = productSums[product.itemId];
                        tempItem.discount += product.discount;
                        tempItem.amount += product.amount;
                        tempItem.prepayment += product.prepayment;
                        // Writing the entry back keeps the totals right whether IPaymentAmount is
                        // a struct or a class.
                        productSums[product.itemId] = tempItem;
                    } else {
                        productSums.Add(product.itemId,
                            new IPaymentAmount {
                                discount = product.discount,
                                amount = product.amount,
                                prepayment = product.prepayment
                            }
                        );
                    }
                }
            }

            return productSums;
        }
    }

    [Serializable]
    public class PaymentItemCancelDetail {
        public string barcode;
        public string date;
        public decimal amount;
        public decimal discount;
        public decimal prepayment;
        public PaymentItemDetailPersistentParam persistentParam;
    }

    [Serializable]
    public class PaymentItemDetail {
        public PaymentItemCancelDetail cancelDetails;
        public string barcode;
        public decimal amount;
        public decimal discount;
        public decimal prepayment;
        public string createdDate;
        public List<PaymentItemDetailProduct> items = new List<PaymentItemDetailProduct>();
        public PaymentItemDetailPersistentParam persistentParam;

        public decimal getSum() {
            // A cancelled detail contributes nothing to the total.
            return cancelDetails != null ? 0 : amount + discount + prepayment;
        }

        public string getPaymentName() {
            // The barcode prefix "4040" selects the pay processor's name; any other barcode maps
            // to the discount processor. barcode must be non-null here.
            if (barcode.StartsWith("4040")) {
                return PaymentProcessors.EvdarenPayPaymentProcessor.name;
            }
            return PaymentProcessors.EvdarenDiscountPaymentProcessor.name;
        }
    }

    [Serializable]
    public class PaymentItemDetailPersistentParam {
        public string basketId;
        public string transactionId;
    }

    [Serializable]
    public class PaymentItemDetailProduct {
        /// <summary>
        /// RequestBuilder looks these keys up by order item Id, so itemId must hold that Id.
        /// </summary>
        public string itemId;
        public int quantity;
        public int applyDiscountCount;
        public decimal amount;
        public decimal discount;
        public decimal prepayment;
    }
}
