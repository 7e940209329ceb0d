/*
 * Flattens an order's non-deleted items into a flat list of IOrderItemInfo rows carrying per-unit
 * cost, tax and gross plus totals, addressed by 1-based line numbers. getAllOrderItems joins four
 * groups in a fixed order: top-level product items, top-level modifier items, modifiers assigned
 * to products, and compound items, each compound expanding into its components, their modifiers
 * and its common modifiers. Line numbers from getProductItem and getProductItemLineNo depend on
 * that order, so changing it renumbers lines. All rows come from buildOrderItemInfo, which
 * recurses for compound items and whose results are joined by aggregateNestedOrderItemInfo.
 */
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Resto.Front.Api.DralaVan.Helpers
{
    public static class OrderHelper
    {
        /// <summary>
        /// One row per top-level non-deleted product item; modifiers assigned to those products are
        /// emitted separately by getOrderProductItemsModifierItems.
        /// </summary>
        public static IEnumerable<IOrderItemInfo> getOrderProductItems(IOrder order)
        {
            return aggregateNestedOrderItemInfo(order.Items
                .Where(i => !i.Deleted)
                .OfType<IOrderProductItem>()
                .Select(productItem => buildOrderItemInfo(productItem, null, null, null, 0.0m))
            );
        }

        /// <summary>
        /// Only modifier items sitting directly in order.Items, not those assigned to products or
        /// to compound components.
        /// </summary>
        public static IEnumerable<IOrderItemInfo> getOrderProductsModifierItems(IOrder order)
        {
            return aggregateNestedOrderItemInfo(order.Items
                .Where(i => !i.Deleted)
                .OfType<IOrderModifierItem>()
                .Select(modifierItem => buildOrderItemInfo(null, modifierItem, null, null, 0.0m))
            );
        }

        /// <summary>
        /// Flattens the non-deleted AssignedModifiers of every non-deleted product item, in product
        /// order, then builds one row per modifier and flattens those rows again.
        /// </summary>
        public static IEnumerable<IOrderItemInfo> getOrderProductItemsModifierItems(IOrder order)
        {
            return aggregateNestedOrderItemInfo(aggregateNestedOrderItemInfo<IOrderModifierItem>(order.Items.Where(i => !i.Deleted)
                .OfType<IOrderProductItem>()
                .Select(productItem => productItem.AssignedModifiers.Where(i => !i.Deleted).OfType<IOrderModifierItem>()))
            .Select(modifierItem => buildOrderItemInfo(null, modifierItem, null, null, 0.0m)));
        }

        public static IEnumerable<IOrderItemInfo> getCompoundProductModifierItems(IOrder order)
        {
            return aggregateNestedOrderItemInfo(order.Items
                .Where(i => !i.Deleted)
                .OfType<IOrderCompoundItem>()
                .Select(compoundItem => buildOrderItemInfo(null, null, compoundItem, null, 0.0m))
            );
        }

        /// <summary>
        /// The concatenation order fixes line numbers. Results are lazy LINQ sequences, so each
        /// enumeration rebuilds the rows from the order and writes the log lines again.
        /// </summary>
        public static IEnumerable<IOrderItemInfo> getAllOrderItems(IOrder order)
        {
            var products = getOrderProductItems(order);
            var modifiers = getOrderProductsModifierItems(order);
            var productModifiers = getOrderProductItemsModifierItems(order);
            var compoundProductModifiers = getCompoundProductModifierItems(order);
            return products.Concat(modifiers).Concat(productModifiers).Concat(compoundProductModifiers);
        }

        /// <summary>
        /// lineNo is 1-based over getAllOrderItems; 0, negative or past-the-end values return null
        /// through ElementAtOrDefault. Example: lineNo 3 returns the third row.
        /// </summary>
        public static IOrderItemInfo getProductItem(int lineNo, IOrder order)
        {
            var productItems = getAllOrderItems(order);
            return productItems.ElementAtOrDefault(lineNo - 1);
        }

        /// <summary>
        /// Returns the 1-based position of the last row with a matching Id, or 0 when none matches,
        /// since FindLastIndex gives -1. With duplicate Ids the later row wins.
        /// </summary>
        public static int getProductItemLineNo(string productItemId, IEnumerable<IOrderItemInfo> productItems)
        {
            var productItemsList = productItems.ToList();
            return productItemsList.FindLastIndex(x => x.Id == productItemId) + 1;
        }

        /// <summary>
        /// Joins the inner sequences with chained Concat; a null or empty outer sequence yields an
        /// empty array.
        /// </summary>
        private static IEnumerable<TSource> aggregateNestedOrderItemInfo<TSource>(
            IEnumerable<IEnumerable<TSource>> nestedProductItems)
        {
            return nestedProductItems != null && nestedProductItems.Any()
                ? nestedProductItems.Aggregate((acc, list) => acc.Concat(list))
                : new TSource[] { };
        }

        /// <summary>
        /// One of the four item arguments is expected to be non-null; they are checked in parameter
        /// order and the first non-null one decides the rows, while all nulls yield no rows. amount
        /// is read only for compound components, whose quantity comes from the parent compound
        /// item.
        /// </summary>
        private static IEnumerable<IOrderItemInfo> buildOrderItemInfo([CanBeNull] IOrderProductItem productItem,
            [CanBeNull] IOrderModifierItem modifierItem, [CanBeNull] IOrderCompoundItem compoundItem,
            [CanBeNull] IOrderCompoundItemComponent compoundItemComponent, decimal amount)
        {
            if (productItem != null)
            {
                // Tax is taken as TaxPercent of the list Price, and cost is Price minus that tax;
                // a null TaxPercent counts as 0. Example: Price 12.00 and TaxPercent 20 give tax
                // 2.40, ItemCost 9.60 and ItemGross 12.00.
                var taxAmount = (productItem.Price / 100m) * (productItem.TaxPercent ?? 0.0m);
                // When the per-unit result sum is below Price, that effective price replaces Price
                // in every figure. Example: Price 12, Amount 2 and ResultSum 20 give price 10, tax
                // 2.00, ItemCost 8.00, ItemGross 10.00 and TotalTax 4.00. A per-unit result at or
                // above Price keeps the list Price.
                var dynamicPriceApplied = productItem.Price > (productItem.ResultSum / productItem.Amount);
                var price = productItem.ResultSum / productItem.Amount;
                var dynamicPriceTax = (price / 100m) * (productItem.TaxPercent ?? 0.0m);

                PluginContext.Log.InfoFormat("ProductItem: {0}, Amount: {1}, Price: {2}, Cost: {3}, Tax%: {4}, Tax: {5}",
                    productItem.Product.Name, Decimal.Round(productItem.Amount, 2), Decimal.Round(productItem.Price, 2), Decimal.Round(productItem.Cost, 2),
                    productItem.TaxPercent == null ? productItem.TaxPercent : Decimal.Round(productItem.TaxPercent.Value, 2), taxAmount);

                return new[]
                {
                    new IOrderItemInfo
                    {
                        Id = productItem.Id.ToString(),
                        ProductName = productItem.Product.Name,
                        ItemCost = Decimal.Round(dynamicPriceApplied ? price - dynamicPriceTax : productItem.Price - taxAmount, 2),
                        ItemTax = Decimal.Round(dynamicPriceApplied ? dynamicPriceTax : taxAmount, 2),
                        ProductNumber = productItem.Product.Number,
                        Amount = Decimal.Round(productItem.Amount, 2),
                        ProductCategoryName = productItem.Product?.Category?.Name ?? "Mains",
                        ItemGross = Decimal.Round(dynamicPriceApplied ? price : productItem.Price, 2),
                        ResultSum = Decimal.Round(productItem.ResultSum, 2),
                        TotalTax = Decimal.Round((dynamicPriceApplied ? dynamicPriceTax : taxAmount) * productItem.Amount, 2),
                        TaxPercent = productItem.TaxPercent == null ? productItem.TaxPercent : Decimal.Round(productItem.TaxPercent.Value, 2)
                    }
                };
            }

            if (modifierItem != null)
            {
                // Same pricing rules as the product branch, applied to the modifier's own Price,
                // ResultSum and Amount.
                var taxAmount = (modifierItem.Price / 100m) * (modifierItem.TaxPercent ?? 0.0m);
                var dynamicPriceApplied = modifierItem.Price > (modifierItem.ResultSum / modifierItem.Amount);
                var price = modifierItem.ResultSum / modifierItem.Amount;
                var dynamicPriceTax = (price / 100m) * (modifierItem.TaxPercent ?? 0.0m);

                PluginContext.Log.InfoFormat("ModifierItem: {0}, Amount: {1}, Price: {2}, Cost: {3}, Tax%: {4}, Tax: {5}",
                    modifierItem.Product.Name, Decimal.Round(modifierItem.Amount, 2), Decimal.Round(modifierItem.Price, 2), Decimal.Round(modifierItem.Cost, 2),
                    modifierItem.TaxPercent == null ? modifierItem.TaxPercent : Decimal.Round(modifierItem.TaxPercent.Value, 2), taxAmount);

                return new[]
                {
                    new IOrderItemInfo
                    {
                        Id = modifierItem.Id.ToString(),
                        ProductName = modifierItem.Product.Name,
                        ItemCost = Decimal.Round(dynamicPriceApplied ? price - dynamicPriceTax : modifierItem.Price - taxAmount, 2),
                        ItemTax = Decimal.Round(dynamicPriceApplied ? dynamicPriceTax : taxAmount, 2),
                        ProductNumber = modifierItem.Product.Number,
                        Amount = Decimal.Round(modifierItem.Amount, 2),
                        ProductCategoryName = modifierItem.Product?.Category?.Name ?? "Mains",
                        ItemGross = Decimal.Round(dynamicPriceApplied ? price : modifierItem.Price, 2),
                        ResultSum = Decimal.Round(modifierItem.ResultSum, 2),
                        TotalTax = Decimal.Round((dynamicPriceApplied ? dynamicPriceTax : taxAmount) * modifierItem.Amount, 2),
                        TaxPercent = modifierItem.TaxPercent == null ? modifierItem.TaxPercent : Decimal.Round(modifierItem.TaxPercent.Value, 2)
                    }
                };
            }

            if (compoundItem != null)
            {
                // Rows come out as the primary component's modifiers then its row, the secondary
                // component's modifiers then its row, then the non-deleted common modifiers. A
                // null component contributes nothing, because the recursive call then has no
                // non-null argument. The compound's Amount, rounded to two places, is passed as
                // each component's quantity.
                return buildOrderItemInfo(null, null, null, compoundItem.PrimaryComponent, Decimal.Round(compoundItem.Amount, 2))
                    .Concat(buildOrderItemInfo(null, null, null, compoundItem.SecondaryComponent, Decimal.Round(compoundItem.Amount, 2)))
                    .Concat(aggregateNestedOrderItemInfo(compoundItem.CommonModifiers.Where(i => !i.Deleted)
                    .Select(commonModifierItem => buildOrderItemInfo(null, commonModifierItem, null, null, 0.0m))));
            }

            if (compoundItemComponent != null)
            {
                var taxAmount = (compoundItemComponent.Price / 100m) * (compoundItemComponent.TaxPercent ?? 0.0m);
                // Uses the passed amount as the quantity. Example: ResultSum 15 and amount 3 give
                // a per-unit price of 5, so with Price 6 the effective price applies.
                var dynamicPriceApplied = compoundItemComponent.Price > (compoundItemComponent.ResultSum / amount);
                var price = compoundItemComponent.ResultSum / amount;
                var dynamicPriceTax = (price / 100m) * (compoundItemComponent.TaxPercent ?? 0.0m);

                PluginContext.Log.InfoFormat("compoundItemComponent: {0}, Amount: {1}, Price: {2}, Cost: {3}, Tax%: {4}, Tax: {5}",
                    compoundItemComponent.Product.Name, Decimal.Round(amount, 2), Decimal.Round(compoundItemComponent.Price, 2), Decimal.Round(compoundItemComponent.Cost, 2),
                    compoundItemComponent.TaxPercent == null ? compoundItemComponent.TaxPercent : Decimal.Round(compoundItemComponent.TaxPercent.Value, 2), Decimal.Round(taxAmount, 2));

                var childModifierItems = aggregateNestedOrderItemInfo(compoundItemComponent.Modifiers.Where(i => !i.Deleted)
                    .Select(compoundModifierItem => buildOrderItemInfo(null, compoundModifierItem, null, null, 0.0m)));

                // Append places the component's own row after its modifier rows.
                return childModifierItems.Append(new IOrderItemInfo
                {
                    Id = compoundItemComponent.Id.ToString(),
                    ProductName = compoundItemComponent.Product.Name,
                    ItemCost = Decimal.Round(dynamicPriceApplied ? price - dynamicPriceTax : compoundItemComponent.Price - taxAmount, 2),
                    ItemTax = Decimal.Round(dynamicPriceApplied ? dynamicPriceTax : taxAmount, 2),
                    ProductNumber = compoundItemComponent.Product.Number,
                    Amount = Decimal.Round(amount, 2),
                    ProductCategoryName = compoundItemComponent.Product?.Category?.Name ?? "Mains",
                    ItemGross = Decimal.Round(dynamicPriceApplied ? price : compoundItemComponent.Price, 2),
                    ResultSum = Decimal.Round(compoundItemComponent.ResultSum, 2),
                    TotalTax = Decimal.Round((dynamicPriceApplied ? dynamicPriceTax : taxAmount) * amount, 2),
                    TaxPercent = compoundItemComponent.TaxPercent == null ? compoundItemComponent.TaxPercent : Decimal.Round(compoundItemComponent.TaxPercent.Value, 2)
                });
            }

            return new IOrderItemInfo[] { };
        }
    }

    /// <summary>
    /// One flat output row with every decimal rounded to two places and TaxPercent left null when
    /// the source item has none. Before rounding, ItemCost plus ItemTax equals ItemGross, and
    /// TotalTax is the unrounded per-unit tax times the quantity.
    /// </summary>
    public class IOrderItemInfo
    {
        public string Id;
        public string ProductName;
        public decimal ItemCost;
        public decimal ItemTax;
        public string ProductNumber;
        public decimal Amount;
        public string ProductCategoryName;
        public decimal ItemGross;
        public decimal ResultSum;
        public decimal TotalTax;
        public decimal? TaxPercent;
    }
}
