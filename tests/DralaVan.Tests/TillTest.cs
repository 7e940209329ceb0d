/*
 * Provides the shared fixture. One in-process server runs for the whole test run on the configured
 * endpoint with the test credentials. Each test builds a Till that reads queued answers and writes
 * to Output and Log, puts it into PluginContext with Connect, and may load the plug-in with Start.
 * Line and Compound let tests build order items by hand.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using EvdarenServer;
using FrontHost;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.DralaVan.Helpers;
using Xunit;

// PluginContext is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DralaVan.Tests
{
    /// <summary>
    /// Joins the plug-in as the till does: the till stand-in's services in PluginContext, and the Evdaren service
    /// replacement in-process on the test settings' endpoint with the test credentials.
    /// </summary>
    public abstract class TillTest : IDisposable
    {
        /// <summary>
        /// Started once in static initialisation; a test that stops it must start it again.
        /// </summary>
        protected static readonly EvdarenService Server = StartServer();

        /// <summary>
        /// Instance fields, so each fact starts with empty text, but output from several Start
        /// calls within one fact accumulates.
        /// </summary>
        protected readonly StringWriter Output = new StringWriter();
        protected readonly StringWriter Log = new StringWriter();
        protected Till Till;
        protected IFrontPlugin Plugin;

        private static EvdarenService StartServer()
        {
            // TextWriter.Null discards the server's own output.
            var server = new EvdarenService(ConfigurationManager.AppSettings["apiEndpoint"], "test-client", "test-key", TextWriter.Null);
            server.Start();
            return server;
        }

        /// <summary>
        /// Always the current till's order, so after a new Start it is a fresh order.
        /// </summary>
        protected Order Order => Till.Order;

        /// <summary>A new till in PluginContext; its dialogs read the answers in turn.</summary>
        protected void Connect(params string[] answers)
        {
            // Joining with newlines lets each dialog read one answer in turn.
            Till = new Till("1234", new StringReader(string.Join("\n", answers)), Output, Log);
            PluginContext.Operations = Till;
            PluginContext.Notifications = Till;
            PluginContext.Log = Till;
        }

        /// <summary>A new till that has loaded the plug-in.</summary>
        protected void Start(params string[] answers)
        {
            // The previous plug-in is disposed first so its registrations go before PluginContext
            // points at a new till.
            Dispose();
            Connect(answers);
            // Constructing the plug-in is what starts it, so Connect must run before this line.
            Plugin = new Resto.Front.Api.DralaVan.DralaVan();
        }

        protected void Type(params string[] commands)
        {
            foreach (var command in commands)
                Till.Execute(command);
        }

        /// <summary>
        /// Null when the order has no payment of that type; throws if it has more than one.
        /// </summary>
        protected PaymentItem Payment(string typeName) => Order.Payments.Cast<PaymentItem>().SingleOrDefault(p => p.Type.Name == typeName);

        internal static PaymentItemData Data(PaymentItem payment) => PaymentItemDataSerializer.getPaymentItemData(payment);

        public void Dispose()
        {
            // Safe to call repeatedly: Plugin is cleared after disposal, and xUnit calls Dispose
            // after each fact.
            Plugin?.Dispose();
            Plugin = null;
        }
    }

    /// <summary>A modifier or a compound item's component.</summary>
    internal sealed class Line : IOrderModifierItem, IOrderCompoundItemComponent
    {
        /// <summary>
        /// The product's name also serves as its number; amount defaults to 1.
        /// </summary>
        public Line(string name, decimal price, decimal resultSum, decimal amount = 1m)
        {
            Product = new Product { Name = name, Number = name, Category = new Category() };
            Price = price;
            ResultSum = resultSum;
            Amount = amount;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public decimal Price { get; }
        /// <summary>
        /// Cost is the result sum, not the price.
        /// </summary>
        public decimal Cost => ResultSum;
        public decimal ResultSum { get; }
        public decimal? TaxPercent { get; set; }
        public bool Deleted { get; set; }
        public decimal Amount { get; }
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        IEnumerable<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;

        /// <summary>
        /// Gives every Line's product the category name "Extras".
        /// </summary>
        private sealed class Category : IProductCategory
        {
            public string Name => "Extras";
        }
    }

    internal sealed class Compound : IOrderCompoundItem
    {
        /// <summary>
        /// A Compound never counts as deleted.
        /// </summary>
        public bool Deleted => false;
        public decimal Amount { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public List<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();
        IEnumerable<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }
}
