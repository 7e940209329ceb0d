/*
 * Checks the plug-in's rules without loading the plug-in: the response-code lookup, how
 * OrderHelper flattens order items, how RequestBuilder spreads cash and how PaymentItemData sums
 * its details. Connect only places a till in PluginContext. Order items are built by hand with
 * Line and Compound.
 */
using System.Linq;
using FrontHost;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.DralaVan.Constants;
using Resto.Front.Api.DralaVan.Helpers;
using Xunit;

namespace DralaVan.Tests
{
    public class RuleTests : TillTest
    {
        [Fact]
        public void ResponseMessagesTellSuccessFromErrorAndNameUnknownIds()
        {
            Assert.True(APIResponseMessages.isSuccessMessage("M_200"));
            Assert.False(APIResponseMessages.isErrorMessage("M_200"));
            Assert.Equal("Payment successful", APIResponseMessages.getMessage("M_200").message);

            Assert.True(APIResponseMessages.isErrorMessage("BPEXC_150"));
            Assert.False(APIResponseMessages.isSuccessMessage("BPEXC_150"));
            Assert.Equal("Invalid barcode", APIResponseMessages.getMessage("BPEXC_150").message);

            // A code outside the table is neither success nor error and gets the generic message.
            Assert.False(APIResponseMessages.isSuccessMessage("M_999") || APIResponseMessages.isErrorMessage("M_999"));
            Assert.Equal("Something went wrong", APIResponseMessages.getMessage("M_999").message);
        }

        [Fact]
        public void OrderHelperListsProductsThenModifiersThenCompoundComponentsWithTheirTaxAndLineNumbers()
        {
            // Connect, not Start: no plug-in is created, only the till's services are set.
            Connect();
            // Arguments are name, number, price, amount and tax percent, as the tax assertions
            // below bear out.
            var soup = new ProductItem("Soup", "1", 11.50m, 1m, 15m);
            var burger = new ProductItem("Burger", "2", 10m, 2m, 10m) { ResultSum = 16m };
            burger.AssignedModifiers.Add(new Line("Cheese", 1m, 2m, 2m));
            var halfA = new Line("HalfA", 5m, 10m);
            var sauce = new Line("Sauce", 0.5m, 1m);
            var halfB = new Line("HalfB", 6m, 12m);
            // Products without a category, and modifiers deleted from a compound item.
            ((Product)sauce.Product).Category = ((Product)halfB.Product).Category = null;
            // The deleted "Gone" lines are left out of the list below.
            halfA.Modifiers.AddRange(new[] { sauce, new Line("Gone", 1m, 1m) { Deleted = true } });
            var pizza = new Compound { Amount = 2m, PrimaryComponent = halfA, SecondaryComponent = halfB };
            pizza.CommonModifiers.AddRange(new[] { new Line("Crust", 1m, 2m, 2m), new Line("Gone", 1m, 2m) { Deleted = true } });
            var ice = new Line("Ice", 0m, 0m);
            Order.Items.AddRange(new IOrderItem[] { pizza, soup, ice, burger });

            var items = OrderHelper.getAllOrderItems(Order).ToList();

            // Order: plain items in order position (Soup, Burger, Ice; the zero-price Ice stays),
            // then product modifiers (Cheese), then the compound's parts (Sauce, the half's
            // modifier, before HalfA, then HalfB and the common Crust).
            Assert.Equal(new[] { "Soup", "Burger", "Ice", "Cheese", "Sauce", "HalfA", "HalfB", "Crust" }, items.Select(i => i.ProductName));
            // Tax is a share of the list price: 11.50 at 15 % is 1.725.
            Assert.Equal((9.78m, 1.72m, 11.50m, 1.72m, "Mains"), (items[0].ItemCost, items[0].ItemTax, items[0].ItemGross, items[0].TotalTax, items[0].ProductCategoryName));
            // Sold below its price, the realised price counts: 16 for two is 8 each.
            Assert.Equal((7.20m, 0.80m, 8m, 1.60m), (items[1].ItemCost, items[1].ItemTax, items[1].ItemGross, items[1].TotalTax));
            // A compound's components take its amount.
            Assert.Equal(2m, items[5].Amount);
            // HalfA reports its price 5 as gross, not its result sum 10.
            Assert.Equal(5m, items[5].ItemGross);
            // Sauce and HalfB have no category and come out as "Mains", like Soup; HalfA keeps
            // Line's own "Extras".
            Assert.Equal(new[] { "Mains", "Extras", "Mains" }, items.Skip(4).Take(3).Select(i => i.ProductCategoryName));
            Assert.Equal(8, OrderHelper.getProductItemLineNo(items[7].Id, items));
            // Number 3 finds Ice and 0 finds nothing.
            Assert.Equal("Ice", OrderHelper.getProductItem(3, Order).ProductName);
            Assert.Null(OrderHelper.getProductItem(0, Order));
        }

        [Fact]
        public void RequestSpreadsCashOverTheDearestItemsFirstAndAsksForTheRest()
        {
            Connect();
            // Basket 2 + 9 + 4 = 15 with 10 in cash, so 5 remains to pay.
            Type("add Tea 2", "add Soup 9", "add Bread 4", "cash 10");

            var detail = RequestBuilder.buildRequest("payment_authorisation", "40401111", Order).Element("detail");

            Assert.Equal(5m, (decimal)detail.Element("basket_total_to_pay"));
            // Cash goes to the dearest item first: Soup 9 is fully covered (0), the last 1 takes
            // Bread from 4 to 3, and Tea keeps its 2. Results keep the order lines' order.
            Assert.Equal(new[] { 2m, 0m, 3m }, detail.Element("basket").Elements("item").Select(item => (decimal)item.Element("totalToPay")));
            Assert.Equal(new[] { "1", "2", "3" }, detail.Element("basket").Elements("item").Select(item => (string)item.Element("lineNo")));
        }

        [Fact]
        public void PaymentSumsLeaveCancelledDetailsOut()
        {
            PaymentItemDetail Detail(decimal amount, decimal discount, decimal prepayment, bool cancelled) => new PaymentItemDetail
            {
                cancelDetails = cancelled ? new PaymentItemCancelDetail() : null,
                items = { new PaymentItemDetailProduct { itemId = "soup", amount = amount, discount = discount, prepayment = prepayment } }
            };
            // The cancelled detail's large numbers would show up at once if it were counted.
            var data = new PaymentItemData();
            data.details.AddRange(new[] { Detail(5m, 1m, 0.5m, false), Detail(2m, 3m, 0m, false), Detail(100m, 100m, 100m, true) });

            // getSum adds amount, discount and prepayment: (5 + 1 + 0.5) + (2 + 3 + 0) = 11.5.
            Assert.Equal(11.5m, data.getSum());
            // Discounts 1 + 3 = 4; getPaymentSum adds amount and prepayment: 5 + 0.5 + 2 = 7.5.
            Assert.Equal(4m, data.getDiscountSum());
            Assert.Equal(7.5m, data.getPaymentSum());
        }
    }
}
