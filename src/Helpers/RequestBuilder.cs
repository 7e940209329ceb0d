/*
 * Builds XML service requests: buildRequest for a barcode action and
 * buildBasketRegistrationRequest for registering the order's basket. Both start from OrderHelper's
 * order items and the order's payments. getCommonBasketItemsPrice combines, per item, what plugin
 * payment items cover (read from their stored JSON) with a greedy split of all other payments.
 * These amounts are subtracted from each item's ResultSum to give what is left to pay. Credentials
 * and currency come from ConfigurationHelper, and basketId comes from the stored data of the first
 * plugin payment item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.DralaVan.PaymentProcessors;

namespace Resto.Front.Api.DralaVan.Helpers {
    public static class RequestBuilder {
        /// <summary>
        /// basket_total_to_pay is order.ResultSum minus everything already covered. Example: an
        /// order of 100 with 20 covered by plugin details and 30 by cash gives 50. An exception
        /// detail is left out of the covered amounts by its barcode, and its transactionId is sent
        /// back, so it must carry a persistentParam.
        /// </summary>
        public static XElement buildRequest(string action, string barcode, IOrder order, PaymentItemDetail paymentItemDetailException = null) {
            var backetItemsPrice = getCommonBasketItemsPrice(order, paymentItemDetailException);
            var backetTotalSum = backetItemsPrice.Values.Aggregate(0m, (acc, x) => acc + x);
            // Each request gets a fresh till transaction Guid and a local timestamp that includes
            // its UTC offset (K).
            var request = new List<XElement> {
                new XElement("action", action),
                new XElement("apiKey", ConfigurationHelper.getAppSetting("apiKey")),
                new XElement("clientId", ConfigurationHelper.getAppSetting("clientId")),
                new XElement("transactionReferences",
                    new XElement("tillId", ""),
                    new XElement("operatorID", ""),
                    new XElement("tillTransactionId", Guid.NewGuid().ToString()),
                    new XElement("tillTimestamp", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"))),
                new XElement("detail",
                    new XElement("barcode", barcode),
                    new XElement("currency", ConfigurationHelper.getAppSetting("currency")),
                    new XElement("basket_total_to_pay", Decimal.Round(order.ResultSum - backetTotalSum, 2)),
                    getXMLBasket(order, backetItemsPrice))
            };

            // basketId is null when the order has no plugin payment. XElement ignores null
            // content, so this yields an empty basketId element.
            var basketId = getBasketId(order);
            if (paymentItemDetailException != null) {
                request.Add(new XElement("persistentParam",
                    new XElement("basketId", basketId),
                    new XElement("transactionId", paymentItemDetailException.persistentParam.transactionId)));
            } else {
                request.Add(new XElement("persistentParam",
                    new XElement("basketId", basketId)));
            }

            return new XElement("service", request);
        }

        /// <summary>
        /// Merges the two per-item maps by summing values for shared Ids. Example: item x with 10
        /// covered by plugin details and 15 by other payments gives 25.
        /// </summary>
        private static Dictionary<string, decimal> getCommonBasketItemsPrice(IOrder order, PaymentItemDetail paymentItemDetailException = null) {
            var backetItemsDiscount = RequestBuilder.getBasketItemsDiscount(PaymentItemHelper.getDralaVanItemsFromOrder(order), paymentItemDetailException);
            // Other payments are split only over what remains after plugin coverage, so discounts
            // must be computed first.
            var backetItemsPayments = RequestBuilder.getBasketItemsPayments(order, backetItemsDiscount);
            var backetItemsPrice = new Dictionary<string, decimal>();
            foreach (var kv in backetItemsDiscount) {
                if (backetItemsPrice.ContainsKey(kv.Key)) {
                    backetItemsPrice[kv.Key] += kv.Value;
                } else {
                    backetItemsPrice.Add(kv.Key, kv.Value);
                }
            }
            foreach (var kv in backetItemsPayments) {
                if (backetItemsPrice.ContainsKey(kv.Key)) {
                    backetItemsPrice[kv.Key] += kv.Value;
                } else {
                    backetItemsPrice.Add(kv.Key, kv.Value);
                }
            }

            return backetItemsPrice;
        }

        /// <summary>
        /// Sums amount, discount and prepayment per item across every plugin payment item. The same
        /// barcode exception is applied to each of them.
        /// </summary>
        private static Dictionary<string, decimal> getBasketItemsDiscount(IEnumerable<IPaymentItem> paymentItems, PaymentItemDetail paymentItemDetailException = null) {
            var backetItemsDiscount = new Dictionary<string, decimal>();
            foreach (var paymentItem in paymentItems) {
                var paymentItemData = PaymentItemDataSerializer.getPaymentItemData(paymentItem);
                foreach (var kv in PaymentItemData.getItemsPrice(paymentItemData, paymentItemDetailException)) {
                    var totalSum = kv.Value.amount + kv.Value.discount + kv.Value.prepayment;
                    if (backetItemsDiscount.ContainsKey(kv.Key)) {
                        backetItemsDiscount[kv.Key] += totalSum;
                    } else {
                        backetItemsDiscount.Add(kv.Key, totalSum);
                    }
                }
            }

            return backetItemsDiscount;
        }

        /// <summary>
        /// Splits the total of all non-plugin payments greedily, starting with the item that has
        /// the largest remaining sum (ResultSum minus discount). OrderBy followed by Reverse sorts
        /// descending, with ties reversed too. Example: items A (remaining 40) and B (remaining 25)
        /// with 50 paid give A 40 and B 10. Items reached after the money runs out get no entry.
        /// </summary>
        public static Dictionary<string, decimal> getBasketItemsPayments(IOrder order, Dictionary<string, decimal> discounts) {
            var backetItemsForUse = OrderHelper.getAllOrderItems(order)
                .OrderBy((IOrderItemInfo item) => {
                    var discount = discounts.ContainsKey(item.Id) ? discounts[item.Id] : 0m;
                    return item.ResultSum - discount;
                })
                .Reverse();

            var totalForPayments = PaymentItemHelper
                .getNonDralaVanItemsFromOrder(order)
                .Aggregate(0m, (decimal acc, IPaymentItem paymentItem) => acc + paymentItem.Sum);
            var basketItemsPayments = new Dictionary<string, decimal>();
            foreach (IOrderItemInfo item in backetItemsForUse) {
                // Stops as soon as the payments are exactly used up, so any later items stay out
                // of the result.
                if (totalForPayments == decimal.Zero) {
                    break;
                }

                var discount = discounts.ContainsKey(item.Id) ? discounts[item.Id] : 0m;
                var sum = item.ResultSum - discount;
                // Takes the smaller of the item's remaining sum and what is left to allocate.
                var amountUsedFromPayment = sum >= totalForPayments ? totalForPayments : sum;
                totalForPayments -= amountUsedFromPayment;
                // Item Ids from getAllOrderItems must be unique, since Add throws on a repeated
                // key.
                basketItemsPayments.Add(item.Id, amountUsedFromPayment);
            }

            return basketItemsPayments;
        }

        /// <summary>
        /// Each item's totalToPay is its ResultSum minus its covered amount, or the full ResultSum
        /// when it has no entry. Lines are rounded separately, so their sum can differ slightly
        /// from basket_total_to_pay.
        /// </summary>
        private static XElement getXMLBasket(IOrder order, Dictionary<string, decimal> backetItemsDiscount) {
            var items = OrderHelper.getAllOrderItems(order);
            var basket = from productItem in items
                select new XElement("item",
                    new XElement("description", productItem.ProductName),
                    new XElement("lineNo", OrderHelper.getProductItemLineNo(productItem.Id, items)),
                    new XElement("productCode", productItem.ProductNumber),
                    new XElement("productBarcode", ""),
                    new XElement("quantity", Decimal.Round(productItem.Amount, 2)),
                    new XElement("categories", new XElement("category", productItem.ProductCategoryName)),
                    new XElement("itemNet", Decimal.Round(productItem.ItemCost, 2)),
                    new XElement("itemTax", Decimal.Round(productItem.ItemTax, 2)),
                    new XElement("itemGross", Decimal.Round(productItem.ItemGross, 2)),
                    new XElement("totalToPay",
                        Decimal.Round(
                            productItem.ResultSum - (backetItemsDiscount.ContainsKey(productItem.Id) ? backetItemsDiscount[productItem.Id] : 0m), 2
                        )
                    ),
                    new XElement("totalTax", Decimal.Round(productItem.TotalTax, 2))
                );
            return new XElement("basket", basket);
        }

        /// <summary>
        /// Uses the same item layout as getXMLBasket, but reports the non-plugin amount allocated
        /// to each item instead of what is left to pay.
        /// </summary>
        public static XElement getXMLBasketForBasketRegistration(IOrder order, Dictionary<string, decimal> backetItemsNonEvdarenPaid) {
            var items = OrderHelper.getAllOrderItems(order);
            var basket = from productItem in items
                select new XElement("item",
                    new XElement("description", productItem.ProductName),
                    new XElement("lineNo", OrderHelper.getProductItemLineNo(productItem.Id, items)),
                    new XElement("productCode", productItem.ProductNumber),
                    new XElement("productBarcode", ""),
                    new XElement("quantity", Decimal.Round(productItem.Amount, 2)),
                    new XElement("categories", new XElement("category", productItem.ProductCategoryName)),
                    new XElement("itemNet", Decimal.Round(productItem.ItemCost, 2)),
                    new XElement("itemTax", Decimal.Round(productItem.ItemTax, 2)),
                    new XElement("itemGross", Decimal.Round(productItem.ItemGross, 2)),
                    new XElement("amountPaidNonEvdaren",
                        Decimal.Round(
                            backetItemsNonEvdarenPaid.ContainsKey(productItem.Id) ? backetItemsNonEvdarenPaid[productItem.Id] : 0m, 2
                        )
                    ),
                    new XElement("totalTax", Decimal.Round(productItem.TotalTax, 2))
                );
            return new XElement("basket", basket);
        }

        /// <summary>
        /// Falls back to the stored basketId when none is passed, and returns null when neither
        /// yields one. Callers must handle that null.
        /// </summary>
        public static XElement buildBasketRegistrationRequest(IOrder order, string basketId = null) {
            if (String.IsNullOrEmpty(basketId)) {
                PluginContext.Log.Info($"BasketID is null. Re-check...");
                basketId = getBasketId(order);
            }
            PluginContext.Log.Info($"BasketID = {basketId}");
            if (basketId == null) {
                return null;
            }

            // The empty discount map splits non-plugin payments against each item's full
            // ResultSum.
            var backetItemsPayments = RequestBuilder.getBasketItemsPayments(order, new Dictionary<string, decimal>());
            var totalForPayments = PaymentItemHelper
                .getNonDralaVanItemsFromOrder(order)
                .Aggregate(0m, (decimal acc, IPaymentItem paymentItem) => acc + paymentItem.Sum);
            // Tax per line is ItemCost / 100 × TaxPercent × Amount, with a missing TaxPercent
            // counted as 0. Example: cost 10 at 20% for 3 units gives 6.
            var totalTaxAmount = OrderHelper.getAllOrderItems(order)
                .Select(productItem => (productItem.ItemCost / 100) * (productItem.TaxPercent ?? 0) * productItem.Amount)
                .Aggregate(0m, (acc, x) => acc + x);
            var request = new List<XElement> {
                new XElement("action", "basket_registration"),
                new XElement("apiKey", ConfigurationHelper.getAppSetting("apiKey")),
                new XElement("clientId", ConfigurationHelper.getAppSetting("clientId")),
                new XElement("transactionReferences",
                    new XElement("tillId", ""),
                    new XElement("operatorID", ""),
                    new XElement("tillTransactionId", Guid.NewGuid().ToString()),
                    new XElement("tillTimestamp", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"))),
                new XElement("detail",
                    new XElement("basketAmountPaidNonEvdaren", Decimal.Round(totalForPayments, 2)),
                    new XElement("currency", ConfigurationHelper.getAppSetting("currency")),
                    getXMLBasketForBasketRegistration(order, backetItemsPayments),
                    new XElement("paymentMethods", ""),
                    new XElement("taxes", new XElement("tax",
                        new XElement("taxPercentage", Decimal.Round(totalTaxAmount / order.FullSum, 2)),
                        new XElement("totalTaxAmount", Decimal.Round(totalTaxAmount, 2))
                    ))
                ),
                new XElement("persistentParam", new XElement("basketId", basketId))
            };
            return new XElement("service", request);
        }

        /// <summary>
        /// Reads the first plugin payment item's stored data and takes the basketId of its last
        /// detail. That data must hold at least one detail with a persistentParam.
        /// </summary>
        private static string getBasketId(IOrder order) {
            var paymentItem = PaymentItemHelper.getDralaVanItemsFromOrder(order).FirstOrDefault();
            if (paymentItem == null) {
                return null;
            }
            var paymentItemData = PaymentItemDataSerializer.getPaymentItemData(paymentItem);
            return paymentItemData.details.LastOrDefault().persistentParam.basketId;
        }
    }
}
