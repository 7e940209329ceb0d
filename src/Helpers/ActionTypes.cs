/*
 * String codes naming the two authorisation actions: payment and reversal.
 */
namespace Resto.Front.Api.DralaVan.Helpers
{
    struct ActionTypes
    {
        public const string PaymentAuthorization = "payment_authorisation";
        public const string ReversalAuthorization = "reversal_authorisation";
    }
}
