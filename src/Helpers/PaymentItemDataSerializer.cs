/*
 * Converts PaymentItemData to and from the JSON kept in an external payment item's CustomData.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.DralaVan.Helpers {
    internal class PaymentItemDataSerializer {
        public static string preparePaymentItemData(PaymentItemData paymentItemData) {
            return JsonConvert.SerializeObject(paymentItemData);
        }

        public static PaymentItemData getPaymentItemData(IPaymentItem paymentItem) {
            // A null payment item yields empty data. Otherwise AdditionalData is cast to
            // ExternalPaymentItemAdditionalData, and the cast throws if it is another type.
            return paymentItem == null ? new PaymentItemData() : JsonConvert.DeserializeObject<PaymentItemData>(((ExternalPaymentItemAdditionalData) paymentItem.AdditionalData).CustomData);
        }

        public static PaymentItemData getPaymentItemData(string customData) {
            return JsonConvert.DeserializeObject<PaymentItemData>(customData);
        }
    }
}
