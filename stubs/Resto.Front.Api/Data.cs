// Stand-in of the till's plug-in API library (Resto.Front.Api): the till's data as plug-ins see it.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// Holds only a few of the library's order members. The library's IOrder also gives, among
    /// others, the order's number and status.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<Payments.IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
    }

    /// <summary>An item at the top of the order.</summary>
    public interface IOrderItem
    {
        bool Deleted { get; }
        decimal Amount { get; }
    }

    /// <summary>What a sold product line has: the product, its price and tax.</summary>
    public interface IOrderProductLine
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderProductItem : IOrderItem, IOrderProductLine
    {
        IEnumerable<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem : IOrderItem, IOrderProductLine
    {
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IEnumerable<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderProductLine
    {
        IEnumerable<IOrderModifierItem> Modifiers { get; }
    }

    public interface IProduct
    {
        string Name { get; }
        string Number { get; }
        IProductCategory Category { get; }
    }

    public interface IProductCategory
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>
    /// Only two kinds in this stub, while the library's enumeration also has others, such as Card.
    /// </summary>
    public enum PaymentTypeKind
    {
        Cash,
        External
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsExternal { get; }
        object AdditionalData { get; }
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>
    /// Only AfterCheque in this stub, while the library's cheque also has BeforeCheque, printed
    /// ahead of the body.
    /// </summary>
    public class CashCheque
    {
        /// <summary>Printed after the cheque's body.</summary>
        public XElement AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) { Result = result; }
        public string Result { get; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string FullCardTrack { get; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; }
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public int Number { get; }
    }
}
