// Stand-in of the till's plug-in API library (Resto.Front.Api): order editing.
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Editors
{
    /// <summary>Records changes to orders; the till applies them in order on SubmitChanges.</summary>
    public interface IEditSession
    {
        void AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, IPointOfSale pointOfSale, IPaymentType paymentType, IOrder order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? changeSum, IPaymentItem paymentItem, IOrder order);
        void ChangeExternalPaymentItemCustomData(string customData, IPaymentItem paymentItem, IOrder order);
        void AddOrderExternalData(string key, string value, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
    }
}
