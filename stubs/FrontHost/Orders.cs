// Stand-in of the till: its orders, payments and edit sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;

namespace FrontHost
{
    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public List<IOrderItem> Items { get; } = new List<IOrderItem>();
        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();

        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;

        // Every item counts with its modifiers and compound components.
        public decimal ResultSum => Items.Where(item => !item.Deleted).Sum(ItemSum);
        /// <summary>
        /// Equals ResultSum in this stub, unlike the library's order, where FullSum is the sum
        /// before discounts and so differs from ResultSum once a discount applies.
        /// </summary>
        public decimal FullSum => ResultSum;

        private static decimal ItemSum(IOrderItem item)
        {
            switch (item)
            {
                case IOrderProductItem product:
                    return product.ResultSum + product.AssignedModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
                case IOrderModifierItem modifier:
                    return modifier.ResultSum;
                case IOrderCompoundItem compound:
                    return new[] { compound.PrimaryComponent, compound.SecondaryComponent }.Where(c => c != null)
                        .Sum(c => c.ResultSum + c.Modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum))
                        + compound.CommonModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
                default:
                    return 0m;
            }
        }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public ProductItem(string name, string number, decimal price, decimal amount, decimal? taxPercent)
        {
            Product = new Product { Name = name, Number = number };
            Price = price;
            Amount = amount;
            TaxPercent = taxPercent;
            ResultSum = price * amount;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public decimal Price { get; }
        public decimal Amount { get; }
        public decimal? TaxPercent { get; }
        // Price × amount, less what a discount takes off.
        public decimal ResultSum { get; set; }
        public decimal Cost => ResultSum;
        /// <summary>
        /// Always false in this stub, unlike the till, where a deleted item stays in the order and
        /// is marked as deleted.
        /// </summary>
        public bool Deleted => false;
        public List<IOrderModifierItem> AssignedModifiers { get; } = new List<IOrderModifierItem>();
        IEnumerable<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public sealed class Product : IProduct
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public IProductCategory Category { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string name, PaymentTypeKind kind, string paymentSystemName)
        {
            Name = name;
            Kind = kind;
            PaymentSystemName = paymentSystemName;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public PaymentTypeKind Kind { get; }
        // The plug-in payment system that the back office binds this type to, if any.
        public string PaymentSystemName { get; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum, bool isExternal, object additionalData)
        {
            Type = type;
            Sum = sum;
            IsExternal = isExternal;
            AdditionalData = additionalData;
        }

        public IPaymentType Type { get; }
        public decimal Sum { get; set; }
        public bool IsExternal { get; }
        public object AdditionalData { get; set; }
    }

    /// <summary>Records the changes; the till applies them in order when they are submitted.</summary>
    public sealed class EditSession : IEditSession
    {
        internal readonly List<Action> Changes = new List<Action>();

        /// <summary>
        /// The isProcessed and pointOfSale arguments are ignored in this stub, while the till takes
        /// them into account when it adds the external payment.
        /// </summary>
        public void AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, IPointOfSale pointOfSale, IPaymentType paymentType, IOrder order) =>
            Changes.Add(() => ((Order)order).Payments.Add(new PaymentItem(paymentType, sum, true, additionalData)));

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order) => DeletePaymentItem(paymentItem, order);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((Order)order).Payments.Remove(paymentItem));

        /// <summary>
        /// The tipsSum and changeSum arguments are ignored in this stub, and only the payment's sum
        /// is changed.
        /// </summary>
        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? changeSum, IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

        public void ChangeExternalPaymentItemCustomData(string customData, IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((PaymentItem)paymentItem).AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = customData });

        public void AddOrderExternalData(string key, string value, IOrder order) =>
            Changes.Add(() => ((Order)order).ExternalData[key] = value);

        public void DeleteOrderExternalData(string key, IOrder order) =>
            Changes.Add(() => ((Order)order).ExternalData.Remove(key));
    }
}
