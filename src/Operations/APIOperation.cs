/*
 * Sends payment authorization, payment reversal and basket registration requests to a remote XML
 * service and writes the results back into the order. Every request goes through postXMLData,
 * which returns the raw response body or null. paymentAuthorization loads the order's saved
 * payment details from JSON, drops stale entries with CleanOrderExternalData, and reconciles the
 * response against earlier details with GetDetailProducts. It then rebuilds the external payment
 * items through RegisterPaymentSystem inside one edit session. reversalAuthorization instead
 * attaches cancel details to the stored details of the two plugin payment types and resubmits
 * their sums.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.DralaVan.Constants;
using Resto.Front.Api.DralaVan.Helpers;
using Resto.Front.Api.DralaVan.PaymentProcessors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.DralaVan.Operations
{
    /// <summary>
    /// Stateless; all shared state lives in the order (payment items and order external data) and
    /// in the edit sessions created per call.
    /// </summary>
    public static class APIOperation
    {
        /// <summary>
        /// Returns true only when the server accepted the code and the edit session was submitted;
        /// every failure path shows a popup and leaves the order untouched.
        /// </summary>
        public static bool paymentAuthorization(String barcode, IOperationService operationService, 
            IViewManager viewManager, IOrder order)
        {
            PluginContext.Log.InfoFormat("paymentAuthorization");

            // The key embeds the order id in N format (32 hex digits, no hyphens), so each order
            // keeps one JSON blob of accumulated payment details.
            var externalDataKey = $"OCD_{order.Id:N}";

            IPaymentType discountPaymentType = EvdarenDiscountPaymentProcessor.PaymentType;
            IPaymentType payPaymentType = EvdarenPayPaymentProcessor.PaymentType;
            IPaymentItem discountPaymentItem = PaymentItemHelper.getPaymentItemFromOrder(order, discountPaymentType);
            IPaymentItem payPaymentItem = PaymentItemHelper.getPaymentItemFromOrder(order, payPaymentType);

            // Missing data and JSON that deserializes to null both fall back to an empty
            // PaymentItemData, so later code can always use additionalData.details.
            String externalData = operationService.TryGetOrderExternalDataByKey(order.Id, externalDataKey);
            PaymentItemData additionalData;
            if (String.IsNullOrEmpty(externalData))
            {
                additionalData = new PaymentItemData();
            }
            else
            {
                additionalData = JsonConvert.DeserializeObject<PaymentItemData>(externalData) ??
                                 new PaymentItemData();
            }

            // Runs before the request so the reconciliation in GetDetailProducts only counts
            // details whose payment type is still present on the order.
            CleanOrderExternalData(additionalData, order);

            viewManager.ChangeProgressBarMessage("Connecting to server...");
            // A null response means the post failed; any exception inside postXMLData is also
            // reported as null.
            string response = postXMLData(RequestBuilder.buildRequest(ActionTypes.PaymentAuthorization, barcode, order, null));

            if (response == null)
            {
                viewManager.ShowOkPopup("Connection error", "Couldn't connect to Evdaren servers. Please try again...");
                return false;
            }

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(response);

            // Assumes the response always has /service/result/messageId; a missing node throws
            // here, and nothing in this method catches it.
            String messageId = xmldoc.DocumentElement.SelectSingleNode("/service/result/messageId").InnerText;

            if (APIResponseMessages.isErrorMessage(messageId))
            {
                ResponseMessageDescription errorMessage = APIResponseMessages.getMessage(messageId);
                viewManager.ShowOkPopup(errorMessage.message, errorMessage.description);

                return false;
            }
            else
            {

                XmlNode detailNode = xmldoc.DocumentElement.SelectSingleNode("/service/detail");
                String createdDate = detailNode.SelectSingleNode("createdDate").InnerText;
                // Amounts are parsed with en-US culture so the dot decimal separator is read the
                // same way whatever the terminal's locale is.
                CultureInfo culture = new CultureInfo("en-US");
                
                Decimal amountAuthorised = Convert.ToDecimal(detailNode.SelectSingleNode("amountAuthorised").InnerText, culture);
                Decimal discountAuthorised = Convert.ToDecimal(detailNode.SelectSingleNode("discountAuthorised").InnerText, culture);
                Decimal prepaymentAuthorised = Convert.ToDecimal(detailNode.SelectSingleNode("prepaymentAuthorised").InnerText, culture);
                
                PluginContext.Log.InfoFormat("DATA: {0} {1} {2}", 
                    amountAuthorised,
                    discountAuthorised,
                    prepaymentAuthorised
                );
                
                XmlNode servicePersistentParamNode = xmldoc.DocumentElement.SelectSingleNode("/service/persistentParam");
                var basketId = servicePersistentParamNode.SelectSingleNode("basketId").InnerText;
                var transactionId = servicePersistentParamNode.SelectSingleNode("transactionId").InnerText;

                // Passed by ref: the totals come back reduced by whatever earlier details already
                // covered. The returned list holds only products not matched to earlier items.
                var productsDetails = GetDetailProducts(order, additionalData.details, detailNode, ref amountAuthorised, ref discountAuthorised);

                var session = operationService.CreateEditSession();

                // Because && binds tighter than ||, a detail is recorded unless a reduced total
                // went negative and the other total is not positive; e.g. amount 0, discount -10
                // is skipped.
                if (amountAuthorised > Decimal.Zero || discountAuthorised > Decimal.Zero || amountAuthorised == Decimal.Zero && discountAuthorised == Decimal.Zero)
                {
                    additionalData.details.Add(new PaymentItemDetail()
                    {
                        barcode = barcode,
                        createdDate = createdDate,
                        amount = amountAuthorised,
                        discount = discountAuthorised,
                        prepayment = prepaymentAuthorised,
                        items = productsDetails,
                        persistentParam = new PaymentItemDetailPersistentParam()
                        {
                            basketId = basketId,
                            transactionId = transactionId
                        }
                    });
                }
                
                // Leftover basket markers from an earlier zero-sum code are cleared first, so they
                // survive only if this response is itself zero-sum (see below).
                session.DeleteOrderExternalData(EvdarenDiscountPaymentProcessor.NullableRegisterBasket, order);
                session.DeleteOrderExternalData(EvdarenDiscountPaymentProcessor.BasketId, order);
                
                // The payment item is rebuilt with the sum taken from all stored details, not with
                // amountAuthorised alone, so earlier authorizations stay included.
                if (amountAuthorised > Decimal.Zero)
                {
                    RegisterPaymentSystem(session, payPaymentItem, payPaymentType, order, additionalData,
                        additionalData.getPaymentSum());
                }

                if (discountAuthorised > Decimal.Zero)
                {
                    RegisterPaymentSystem(session, discountPaymentItem, discountPaymentType, order, additionalData,
                        additionalData.getDiscountSum());
                }

                // A response that authorizes nothing counts as a loyalty code: the basket id and a
                // "true" flag are stored on the order instead of a payment item.
                if (amountAuthorised == Decimal.Zero && discountAuthorised == Decimal.Zero)
                {
                    PluginContext.Operations.AddNotificationMessage($"Применен код лояльности: {barcode}",
                        discountPaymentType.Name, TimeSpan.FromSeconds(5));

                    session.AddOrderExternalData(EvdarenDiscountPaymentProcessor.BasketId, basketId, order);
                    session.AddOrderExternalData(EvdarenDiscountPaymentProcessor.NullableRegisterBasket, "true", order);
                }

                //Очищаем оплату, если она уже не нужна
                foreach (var paymentItem in order.Payments.Where(x =>
                    x.Sum == Decimal.Zero && x.Type.Id != discountPaymentType.Id))
                {
                    // The loop reads order.Payments as it was before this session, so payment
                    // items deleted or added above are not seen here. The discount type is exempt
                    // from removal even at zero sum.
                    if (paymentItem.IsExternal)
                    {
                        session.DeleteExternalPaymentItem(paymentItem, order);
                    }
                    else
                    {
                        session.DeletePaymentItem(paymentItem, order);   
                    }
                }

                // Delete then add replaces the JSON under the same key with the updated details,
                // including items mutated in place by GetDetailProducts.
                session.DeleteOrderExternalData(externalDataKey, order);
                session.AddOrderExternalData(externalDataKey, JsonConvert.SerializeObject(additionalData), order);
                
                // No change is made to the order until this call; all earlier steps only queue
                // edits in the session.
                operationService.SubmitChanges(operationService.GetCredentials(), session);
                return true;
            }
        }

        /// <summary>
        /// Mutates additionalData in place. If the order no longer has a payment of a type, every
        /// detail carrying a positive value for that type is dropped.
        /// </summary>
        private static void CleanOrderExternalData(PaymentItemData additionalData, IOrder order)
        {
            IPaymentType discountPaymentType = EvdarenDiscountPaymentProcessor.PaymentType;
            IPaymentType payPaymentType = EvdarenPayPaymentProcessor.PaymentType;
            PluginContext.Log.Info("Очистка данных: " + JsonConvert.SerializeObject(additionalData));
            
            // A detail with both discount and amount positive is removed when either payment type
            // is missing.
            if (!order.Payments.Where(w => w.Type.Id == discountPaymentType.Id).Any())
            {
                if(additionalData.details.Any(w => w.discount > Decimal.Zero))
                {
                    PluginContext.Log.Info("Будут удалены : " + JsonConvert.SerializeObject(additionalData.details.Where(w => w.discount > Decimal.Zero)));
                    additionalData.details.RemoveAll(w => w.discount > Decimal.Zero);
                }
            }
            
            if (!order.Payments.Where(w => w.Type.Id == payPaymentType.Id).Any())
            {
                if(additionalData.details.Any(w => w.amount > Decimal.Zero))
                {
                    PluginContext.Log.Info("Будут удалены : " + JsonConvert.SerializeObject(additionalData.details.Where(w => w.amount > Decimal.Zero)));
                    additionalData.details.RemoveAll(w => w.amount > Decimal.Zero);   
                }
            }
            
            PluginContext.Log.Info("Данные после очистки: " + JsonConvert.SerializeObject(additionalData));

        }
        
        /// <summary>
        /// Note that the detail lookup below matches on paymentItemDetail.barcode, not on the
        /// barcode argument that is sent to the server.
        /// </summary>
        public static Boolean reversalAuthorization(String barcode, PaymentItemDetail paymentItemDetail,
            IOperationService operationService, IViewManager viewManager, IOrder order, bool fromClosedOrder)
        {
            PluginContext.Log.InfoFormat("reversalAuthorization");

            // Barcodes without the 4040 prefix are refused before any request is made.
            if (!barcode.StartsWith("4040"))
            {
                viewManager.ShowOkPopup("Opps", "Only payments can be cancelled");
                return false;
            }

            viewManager.ChangeProgressBarMessage("Connecting to server...");
            string response = postXMLData(RequestBuilder.buildRequest(ActionTypes.ReversalAuthorization, barcode, order, paymentItemDetail));
            if (response == null)
            {
                viewManager.ShowOkPopup("Connection error", "Couldn't connect to Evdaren servers. Please try again...");
                return false;
            }

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(response);

            String messageId = xmldoc.DocumentElement.SelectSingleNode("/service/result/messageId").InnerText;

            // The message popup is shown for both success and error ids, so the user always sees
            // the server's answer.
            var description = APIResponseMessages.getMessage(messageId);
            viewManager.ShowOkPopup(description.message, description.description);

            if (APIResponseMessages.isErrorMessage(messageId))
            {
                return false;
            }
            else
            {
                // For a closed order only the server call matters; the method returns before
                // reading the detail node or opening a session.
                if (fromClosedOrder)
                { // Заказ закрыт - оплата удалена, повторное сохранение не требуется, на сервере данные обновились cancelDetails
                    return true;
                } 
                
                XmlNode detailNode = xmldoc.DocumentElement.SelectSingleNode("/service/detail");
                String createdDate = detailNode.SelectSingleNode("createdDate").InnerText;
                PluginContext.Log.InfoFormat("DATA: {0} {1} {2}",
                    detailNode.SelectSingleNode("amountAuthorised").InnerText,
                    detailNode.SelectSingleNode("discountAuthorised").InnerText,
                    detailNode.SelectSingleNode("prepaymentAuthorised").InnerText
                );
                
                CultureInfo culture = new CultureInfo("en-US");

                Decimal amountAuthorised = Convert.ToDecimal(detailNode.SelectSingleNode("amountAuthorised").InnerText,
                    culture);
                Decimal discountAuthorised = Convert.ToDecimal(
                    detailNode.SelectSingleNode("discountAuthorised").InnerText, culture);
                Decimal prepaymentAuthorised = Convert.ToDecimal(
                    detailNode.SelectSingleNode("prepaymentAuthorised").InnerText, culture);
                
                XmlNode servicePersistentParamNode = xmldoc.DocumentElement.SelectSingleNode("/service/persistentParam");
                var basketId = servicePersistentParamNode.SelectSingleNode("basketId").InnerText;
                var transactionId = servicePersistentParamNode.SelectSingleNode("transactionId").InnerText;

                var session = operationService.CreateEditSession();

                // Both plugin payment types are handled the same way; a type is updated only when
                // its stored details contain the reversed barcode.
                IPaymentItem payPaymentItem = PaymentItemHelper.getPaymentItemFromOrder(order,
                    EvdarenPayPaymentProcessor.PaymentType);
                PaymentItemData payPaymentItemData =
                    PaymentItemDataSerializer.getPaymentItemData(payPaymentItem);

                // The stored detail is kept and marked with cancelDetails rather than removed, so
                // the reversal is recorded in the payment's custom data.
                PaymentItemDetail paymentDetail =
                    payPaymentItemData.details.FirstOrDefault(d => d.barcode == paymentItemDetail.barcode);
                if (paymentDetail != null)
                {
                    paymentDetail.cancelDetails = new PaymentItemCancelDetail()
                    {
                        barcode = barcode,
                        amount = amountAuthorised,
                        date = createdDate,
                        discount = discountAuthorised,
                        prepayment = prepaymentAuthorised,
                        persistentParam = new PaymentItemDetailPersistentParam
                        {
                            basketId = basketId,
                            transactionId = transactionId
                        }
                    };

                    // The sum is recomputed from the updated data object, then the serialized data
                    // is written back to the same external payment item.
                    session.ChangePaymentItemSum(payPaymentItemData.getPaymentSum(), null, null, payPaymentItem,
                        order);
                    session.ChangeExternalPaymentItemCustomData(PaymentItemDataSerializer.preparePaymentItemData(payPaymentItemData),payPaymentItem, order);
                }

                IPaymentItem discountPaymentItem = PaymentItemHelper.getPaymentItemFromOrder(order,
                    EvdarenDiscountPaymentProcessor.PaymentType);
                PaymentItemData discountPaymentItemData =
                    PaymentItemDataSerializer.getPaymentItemData(discountPaymentItem);

                PaymentItemDetail discountPaymentDetail =
                    discountPaymentItemData.details.FirstOrDefault(d => d.barcode == paymentItemDetail.barcode);
                if (discountPaymentDetail != null)
                {
                    discountPaymentDetail.cancelDetails = new PaymentItemCancelDetail()
                    {
                        barcode = barcode,
                        amount = amountAuthorised,
                        date = createdDate,
                        discount = discountAuthorised,
                        prepayment = prepaymentAuthorised,
                        persistentParam = new PaymentItemDetailPersistentParam
                        {
                            basketId = basketId,
                            transactionId = transactionId
                        }
                    };

                    // The discount item uses getDiscountSum where the pay item uses getPaymentSum.
                    session.ChangePaymentItemSum(discountPaymentItemData.getDiscountSum(), null, null, discountPaymentItem,
                        order);
                    session.ChangeExternalPaymentItemCustomData(PaymentItemDataSerializer.preparePaymentItemData(discountPaymentItemData),discountPaymentItem, order);
                }


                // One submit covers the edits for both payment types; if neither matched, an empty
                // session is submitted.
                operationService.SubmitChanges(operationService.GetCredentials(), session);

                return true;
            }
        }

        /// <summary>
        /// Returns a message and a success flag; exceptions while building the request become
        /// (message, false) instead of propagating.
        /// </summary>
        public static (string, bool) BasketRegistration(IOrder order, string basketId = null)
        {
            try
            {
                PluginContext.Log.InfoFormat("Prepare request for basket registration");
                var requestData = RequestBuilder.buildBasketRegistrationRequest(order, basketId);
                return BasketRegistration(requestData);
            }
            catch (Exception exception)
            {
                return (exception.Message, false);
            }
        }
        
        /// <summary>
        /// On success the tuple carries description.description; on a server error it carries
        /// description.message.
        /// </summary>
        private static (string, bool) BasketRegistration(XElement requestData)
        {
            try
            {
                PluginContext.Log.InfoFormat("Start basket registration");
                if (requestData == null)
                {
                    return ("No data", false);
                }

                PluginContext.Log.InfoFormat("Send request...");
                var response = postXMLData(requestData);
                if (response == null)
                {
                    PluginContext.Operations.AddWarningMessage("Couldn't connect to the server, check your connection and try again...",
                        CommonConstants.pluginName, TimeSpan.FromSeconds(5));
                    return ("No connect", false);
                }

                PluginContext.Log.InfoFormat("We have valid answer");
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(response);

                // Null-conditional access means a response without messageId passes null to
                // getMessage instead of throwing here.
                var messageId = xmldoc.DocumentElement?.SelectSingleNode("/service/result/messageId")?.InnerText;

                var description = APIResponseMessages.getMessage(messageId);
                if (APIResponseMessages.isErrorMessage(messageId))
                {
                    PluginContext.Log.Error(messageId + ": " + description.description);
                    return (description.message, false);
                }
                PluginContext.Log.Info(messageId + ": " + description.description);
                return (description.description, true);
            }
            catch (Exception exception)
            {
                return (exception.Message, false);
            }
        }

        /// <summary>
        /// Returns the response body only for HTTP 200. Other statuses, failures and
        /// WebException-raising statuses all return null.
        /// </summary>
        public static String postXMLData(XElement requestData)
        {
            try
            {
                // The request is parsed into a separate XmlDocument so credentials can be masked
                // for the log while the unmasked xmlData is what gets sent.
                String xmlData = requestData.ToString();
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xmlData);

                // apiKey and clientId are replaced with asterisks of the same length, e.g. a
                // 12-character key logs as 12 asterisks. If either node is absent, the exception
                // is caught and nothing is sent.
                XmlNode xmlApiKeyData = xmldoc.DocumentElement.SelectSingleNode("/service/apiKey");
                xmlApiKeyData.InnerText = new string('*', xmlApiKeyData.InnerText.Length);

                XmlNode xmlClientIdData = xmldoc.DocumentElement.SelectSingleNode("/service/clientId");
                xmlClientIdData.InnerText = new string('*', xmlClientIdData.InnerText.Length);
                PluginContext.Log.InfoFormat("REQUEST: {0}", xmldoc.OuterXml);

                // The endpoint is read from configuration on every call, under the key
                // apiEndpoint.
                var endpoint = ConfigurationHelper.getAppSetting("apiEndpoint");
                HttpWebRequest req = WebRequest.Create(endpoint) as HttpWebRequest;
                byte[] bytes = Encoding.UTF8.GetBytes(xmlData);
                req.ContentType = "text/xml; encoding='utf-8'";
                req.ContentLength = bytes.Length;
                // 60000 ms, a 60-second timeout.
                req.Timeout = 60000;
                req.Method = "POST";
                Stream requestStream = req.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                HttpWebResponse response = req.GetResponse() as HttpWebResponse;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var reader = new StreamReader(response.GetResponseStream());
                    var responseData = reader.ReadToEnd();
                    PluginContext.Log.InfoFormat("RESPONSE: {0}", responseData);
                    return responseData;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at info level and fall through to the null return.
                PluginContext.Log.InfoFormat("RESPONSE ERROR: {0}", ex.Message);
            }

            return null;
        }

        //Добавление оплаты
        private static void RegisterPaymentSystem(
            IEditSession session,
            IPaymentItem paymentItem,
            IPaymentType paymentType,
            IOrder order,
            PaymentItemData paymentItemData,
            Decimal amountToRegistration
        )
        {
            // Replaces rather than edits: any existing item of this type is deleted by the method
            // matching its kind before a new external item is added.
            if (paymentItem != null)
            {
                if (paymentItem.IsExternal)
                {
                    session.DeleteExternalPaymentItem(paymentItem, order);
                }
                else
                {
                    session.DeletePaymentItem(paymentItem, order);
                }
            }
            
            //Зарегистрируем оплату как внешню
            session.AddExternalPaymentItem(amountToRegistration,false,new ExternalPaymentItemAdditionalData()
            {
                CustomData = PaymentItemDataSerializer.preparePaymentItemData(paymentItemData)
            }, null , paymentType, order);
        }

        /// <summary>
        /// Reconciles per-product server results with earlier details. Matched earlier items are
        /// updated in place and their server entries removed, and the totals are lowered for
        /// amounts or discounts already applied.
        /// </summary>
        private static List<PaymentItemDetailProduct> GetDetailProducts(IOrder order, IEnumerable<PaymentItemDetail> additionalDataDetails, XmlNode responseDetail, ref decimal amountAuthorised, ref decimal discountAuthorised)
        {
            PluginContext.Log.Info("Проверка на дублирование скидок и оплат");
            
            var culture = new CultureInfo("en-US");
            var xmlBasketItems = responseDetail.SelectNodes("basket/item");
            if (xmlBasketItems is null) throw new ArgumentException("basket/item is null");
            // Missing lineNo falls back to "0"; missing quantity or amount nodes become 0 through
            // Convert on a null string.
            var detailProductsServer = (from item in xmlBasketItems.Cast<XmlNode>()
                let productItem = OrderHelper.getProductItem(int.Parse(item.SelectSingleNode("lineNo")?.InnerText ?? "0"), order)
                let quantity = Convert.ToInt32(item.SelectSingleNode("quantity")?.InnerText)
                let amount = Convert.ToDecimal(item.SelectSingleNode("amountAuthorised")?.InnerText, culture)
                let discount = Convert.ToDecimal(item.SelectSingleNode("discountAuthorised")?.InnerText, culture)
                let prepayment = Convert.ToDecimal(item.SelectSingleNode("prepaymentAuthorised")?.InnerText, culture)
                select new PaymentItemDetailProduct()
                {
                    // applyDiscountCount starts at 1 only when this response discounts the line.
                    amount = amount,
                    discount = discount,
                    prepayment = prepayment,
                    applyDiscountCount = discount > Decimal.Zero ? 1 : 0,
                    itemId = productItem.Id,
                    quantity = quantity
                }).ToList();

            //Старые скидки и оплаты
            foreach (var oldItem in additionalDataDetails.SelectMany(w => w.items))
            {
                
                // Only the first server entry with the same itemId is used; removing it at the end
                // lets a later earlier item match the next entry with that id.
                var newItem = detailProductsServer.FirstOrDefault(w => w.itemId == oldItem.itemId);
                
                if(newItem == null)
                    continue;
                
                // When the server pays and discounts a line together, the amount is replaced and
                // the discount stacked, with no change to the totals.
                if (newItem.amount > Decimal.Zero && newItem.discount > Decimal.Zero)
                {
                    PluginContext.Log.Info($"На товар {oldItem.itemId} сверху ложим доп. скидку на {newItem.discount} и оплата вся на сумму {newItem.amount}");
                    oldItem.amount = newItem.amount;
                    oldItem.discount += newItem.discount;
                    oldItem.applyDiscountCount++;
                    detailProductsServer.Remove(newItem);
                    continue;
                }
                
                if (oldItem.discount > Decimal.Zero)
                {   
                    // The discount is already used once per unit. E.g. with count 1 and quantity
                    // 1, a new discount of 10 lowers discountAuthorised by 10. With quantity 2 it
                    // stacks to 20 and count becomes 2, and the totals stay unchanged.
                    if (oldItem.applyDiscountCount >= newItem.quantity)
                    {
                        PluginContext.Log.Info($"На товар {oldItem.itemId} была ранее применена скидка {oldItem.discount}");
                        discountAuthorised = discountAuthorised - newItem.discount;
                    }
                    else if (oldItem.applyDiscountCount < newItem.quantity)
                    {
                        oldItem.discount += newItem.discount;
                        oldItem.applyDiscountCount++;
                    }
                }
                else
                {
                    // Set even when the new discount is zero, so applyDiscountCount becomes 1
                    // without a discount.
                    oldItem.discount = newItem.discount;
                    oldItem.applyDiscountCount = 1;
                }
                
                // An earlier payment on the line means the new amount is a duplicate and is taken
                // off amountAuthorised.
                if (oldItem.amount > Decimal.Zero)
                {
                    PluginContext.Log.Info($"На товар {oldItem.itemId} была ранее применена оплата {oldItem.amount}");
                    amountAuthorised = amountAuthorised - newItem.amount;
                }
                else
                {
                    oldItem.amount = newItem.amount;
                }
                
                detailProductsServer.Remove(newItem);
            }
            
            PluginContext.Log.Info("Проверка на дублирование скидок и оплат завершена");
            // Only products not matched to any earlier item are returned; they become the items of
            // the new detail.
            return detailProductsServer;
        }
    }
}
