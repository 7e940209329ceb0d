/*
 * Holds a payment's amount together with its discount and prepayment.
 */
namespace Resto.Front.Api.DralaVan.Helpers
{
    public class IPaymentAmount
    {
        public decimal amount;
        public decimal discount;
        public decimal prepayment;
    }
}
