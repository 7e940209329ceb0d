/*
 * Calls the two payment processors and the cheque listener directly, the way the till would after
 * it had registered them. Each fact starts a till with queued dialog answers, types commands to
 * build the order and scan codes, then calls Pay, ReturnPayment or OnCashChequePrinting. It then
 * checks the in-process server's baskets and transactions, or the printed footer.
 */
using System;
using System.Linq;
using FrontHost;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.DralaVan.Listeners;
using Resto.Front.Api.DralaVan.PaymentProcessors;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace DralaVan.Tests
{
    /// <summary>
    /// What the till calls once it has registered the payment systems. The till stand-in's licence refuses that, so
    /// these tests call the processors and the cheque listener themselves, as the till would.
    /// </summary>
    public class PaymentProcessorTests : TillTest
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each fact, so each fact gets fresh
        /// processors, created without going through registration.
        /// </summary>
        private readonly IPaymentProcessor evdarenPay = new EvdarenPayPaymentProcessor();
        private readonly IPaymentProcessor evdarenDiscount = new EvdarenDiscountPaymentProcessor();

        /// <summary>
        /// Pays the payment's own sum under a fresh transaction id. The Till object fills the
        /// operation service, printer and view manager slots, while point of sale, cashier and
        /// payment context are null.
        /// </summary>
        private void Pay(IPaymentProcessor processor, PaymentItem payment) =>
            processor.Pay(payment.Sum, Order, payment, Guid.NewGuid(), null, null, Till, Till, Till, null);

        /// <summary>
        /// Takes the basket id from the last of the payment's stored details; Last throws if the
        /// payment has no details.
        /// </summary>
        private string BasketId(PaymentItem payment) => Data(payment).details.Last().persistentParam.basketId;

        [Fact]
        public void PayRegistersTheBasket_TheDiscountOnlyWithoutAnEvdarenPayment()
        {
            // With only the discount payment on the order, paying it registers the basket, so its
            // server entry turns true.
            Start("40411012");
            Type("add Burger 10", "press Scan QR");
            Pay(evdarenDiscount, Payment("Evdaren Discount"));
            Assert.True(Server.Baskets[BasketId(Payment("Evdaren Discount"))]);

            // Two scans give both a discount and an Evdaren Pay payment sharing one basket. Paying
            // the discount alone leaves it unregistered; paying Evdaren Pay then registers it.
            Start("40411012", "40401111");
            Type("add Burger 10", "press Scan QR", "press Scan QR");
            var basketId = BasketId(Payment("Evdaren Pay"));
            Pay(evdarenDiscount, Payment("Evdaren Discount"));
            Assert.False(Server.Baskets[basketId]);
            Pay(evdarenPay, Payment("Evdaren Pay"));
            Assert.True(Server.Baskets[basketId]);

            Start();
            Type("add Burger 10");
            // Payment type index 1 must be the one named "Evdaren Pay", since Payment("Evdaren
            // Pay") finds this hand-made item by name; its custom data names a basket the server
            // does not know.
            Order.Payments.Add(new PaymentItem(Till.GetPaymentTypes().ElementAt(1), 10m, true, new ExternalPaymentItemAdditionalData
            {
                CustomData = "{\"details\":[{\"barcode\":\"40401111\",\"persistentParam\":{\"basketId\":\"unknown\"}}]}"
            }));
            var refusal = Assert.Throws<PaymentActionFailedException>(() => Pay(evdarenPay, Payment("Evdaren Pay")));
            Assert.Equal("Invalid basket ID in persistence section", refusal.Message);
        }

        /// <summary>
        /// Hands ReturnPayment the custom data stored with the payment, as the till's payment
        /// context would.
        /// </summary>
        private sealed class PaymentDataContext : IPaymentDataContext
        {
            private readonly string customData;
            public PaymentDataContext(string customData) { this.customData = customData; }
            public string GetCustomData() => customData;
        }

        [Fact]
        public void ReturnPaymentReversesWithTheWalletsCode_AnotherCodeCancels()
        {
            // Answers are consumed in order: the first code pays at the scan, "40409999" answers
            // the first return and "12345" answers the second.
            Start("40401111", "40409999", "12345");
            Type("add Burger 10", "press Scan QR");
            var pay = Payment("Evdaren Pay");
            var transaction = Server.Transactions[Data(pay).details.Single().persistentParam.transactionId];
            var context = new PaymentDataContext(((ExternalPaymentItemAdditionalData)pay.AdditionalData).CustomData);

            // The first return reverses the server transaction and reports it in a popup.
            evdarenPay.ReturnPayment(pay.Sum, Order.Id, pay.Type.Id, Guid.NewGuid(), null, null, Till, Till, context);
            Assert.True(transaction.Reversed);
            Assert.Contains("[popup] Reversed successfully", Output.ToString());

            // The second return, answered with "12345", ends in PaymentActionCancelledException
            // instead of another reversal.
            Assert.Throws<PaymentActionCancelledException>(() =>
                evdarenPay.ReturnPayment(pay.Sum, Order.Id, pay.Type.Id, Guid.NewGuid(), null, null, Till, Till, context));
        }

        [Fact]
        public void ReceiptFooterNamesEachUncancelledEvdarenPayment()
        {
            // Answers: one code for the scan that pays, then another code and "y" for the second
            // scan, which the cashier confirms.
            Start("40401111", "40402222", "y");
            Type("add Burger 10", "press Scan QR");
            var transactionId = Data(Payment("Evdaren Pay")).details.Single().persistentParam.transactionId;
            // Reads the footer by calling the listener with the order id and taking the values of
            // the AfterCheque elements.
            string[] Footer() => ChequeListener.OnCashChequePrinting(Order.Id).AfterCheque.Elements().Select(e => e.Value).ToArray();

            Assert.Equal(new[] { $"Evdaren Pay transactionId: {transactionId}" }, Footer());

            // After the confirmed second scan the payment's detail counts as cancelled, so the
            // footer drops it.
            Type("press Scan QR");
            Assert.Empty(Footer());
        }
    }
}
