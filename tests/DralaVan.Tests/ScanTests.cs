/*
 * Presses the payment screen's "Scan QR" button through till commands, with the scanned codes
 * queued as dialog answers. Checks the payments that result, the order's external data and the
 * in-process server's transactions and baskets. The error case checks that nothing reaches the
 * order.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace DralaVan.Tests
{
    /// <summary>The "Scan QR" button of the payment screen, against the Evdaren service replacement.</summary>
    public class ScanTests : TillTest
    {
        [Fact]
        public void PaymentCodePaysWhatCashLeavesOfTheBasket()
        {
            Start("40401234");
            // Basket 9.00 + 1.20 = 10.20; cash 2 comes off the dearest line, so the soup line asks
            // 7.00 and Evdaren Pay takes 8.20.
            Type("add Soup 4.50 2", "add Bread 1.20", "cash 2", "press Scan QR");

            var pay = Payment("Evdaren Pay");
            Assert.True(pay.IsExternal);
            Assert.Equal(8.20m, pay.Sum);
            Assert.Equal(2m, Payment("Cash").Sum);
            var detail = Data(pay).details.Single();
            Assert.Equal(new[] { 7.00m, 1.20m }, detail.items.Select(item => item.amount));
            Assert.Equal(8.20m, Server.Transactions[detail.persistentParam.transactionId].Amount);
            // The payment data is also kept as JSON in the order's external data, keyed by "OCD_"
            // and the order id without hyphens.
            Assert.Equal(JsonConvert.SerializeObject(Data(pay)), Order.ExternalData[$"OCD_{Order.Id:N}"]);
        }

        [Fact]
        public void DiscountCodeBooksAnItemsDiscountNoMoreTimesThanItsQuantity()
        {
            // The same code is scanned three times on a burger line of quantity 2.
            Start("40411012", "40411012", "40411012");
            Type("add Burger 10 2", "press Scan QR");
            Assert.Equal(2.00m, Payment("Evdaren Discount").Sum);

            Type("press Scan QR");
            // The second scan adds 1.80, taking the discount to 3.80.
            Assert.Equal(3.80m, Payment("Evdaren Discount").Sum);

            // A third scan exceeds the quantity of 2, so the sum stays at 3.80 and no Evdaren Pay
            // payment appears.
            Type("press Scan QR");
            Assert.Equal(3.80m, Payment("Evdaren Discount").Sum);
            Assert.Null(Payment("Evdaren Pay"));
        }

        [Fact]
        public void LoyaltyCodeKeepsTheBasketThatClosingTheOrderRegisters()
        {
            Start("40410099");
            Type("add Soup 4.50 2", "add Bread 1.20", "press Scan QR");

            Assert.Contains("[notification] Evdaren Discount: Применен код лояльности: 40410099", Output.ToString());
            // No payment is added; the order is only marked for registration, and the basket id is
            // kept in external data.
            Assert.Empty(Order.Payments);
            Assert.Equal("true", Order.ExternalData["EVDAREN_NEED_TO_REGISTER"]);
            var basketId = Order.ExternalData["EVDAREN_BASKET_ID"];
            Assert.False(Server.Baskets[basketId]);

            // Closing the order, paid fully in cash, registers the kept basket.
            Type("cash 10.20", "close");
            Assert.True(Server.Baskets[basketId]);
        }

        [Fact]
        public void SecondPaymentCodeReversesThePaymentWhenTheCashierAgrees()
        {
            // Answers: the paying code, a second code refused with "n", then the same second code
            // accepted with "y".
            Start("40401111", "40402222", "n", "40402222", "y");
            Type("add Burger 10", "press Scan QR", "press Scan QR");
            var pay = Payment("Evdaren Pay");
            var transaction = Server.Transactions[Data(pay).details.Single().persistentParam.transactionId];
            Assert.Equal(10m, pay.Sum);
            Assert.False(transaction.Reversed);

            // The confirmed scan reverses the server transaction, sets the payment to 0 and
            // records the reversing code in the detail's cancel data.
            Type("press Scan QR");
            Assert.True(transaction.Reversed);
            Assert.Equal(0m, pay.Sum);
            Assert.Equal("40402222", Data(pay).details.Single().cancelDetails.barcode);

            // Reversing the discount's detail takes it off the discount payment too.
            Start("40411010", "40401111", "40402222", "y");
            Type("add Burger 10", "press Scan QR", "press Scan QR", "press Scan QR");
            var discount = Payment("Evdaren Discount");
            Assert.Equal(0m, discount.Sum);
            Assert.Equal("40402222", Data(discount).details.Single().cancelDetails.barcode);
        }

        [Fact]
        public void ScanErrorsShowAMessageAndChangeNothing()
        {
            // Answers feed three scans: an invalid code, an empty answer, then a valid code that
            // meets a stopped server.
            Start("12345", "", "40401111");
            Type("add Burger 10", "press Scan QR");
            Assert.Contains("[popup] Invalid barcode: Not a valid barcode", Output.ToString());

            Type("press Scan QR");
            // The server is static and shared by all tests, so it is restarted in finally even if
            // the scan throws.
            Server.Stop();
            try
            {
                Type("press Scan QR");
            }
            finally
            {
                Server.Start();
            }
            Assert.Contains("[popup] Connection error", Output.ToString());
            Assert.Equal(2, Regex.Matches(Output.ToString(), "Connecting to server").Count);
            // Neither the errors nor the empty answer leave a payment or external data behind.
            Assert.Empty(Order.Payments);
            Assert.Empty(Order.ExternalData);
        }
    }
}
