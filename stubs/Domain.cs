// Stand-in for the host platform's domain classes (Nop.Core.Domain.*): only the members that the plug-in and
// the example use. Enum wrappers such as AttributeControlType are not columns; their ...Id properties are.
namespace Nop.Core.Domain.Attributes
{
    public abstract class BaseAttribute : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
        public int AttributeControlTypeId { get; set; }
        public Catalog.AttributeControlType AttributeControlType { get => (Catalog.AttributeControlType)AttributeControlTypeId; set => AttributeControlTypeId = (int)value; }
        /// <summary>
        /// Because FileUpload is missing from the enum, a stored value of 30 counts as having
        /// values here. The platform's check excludes file uploads.
        /// </summary>
        public bool ShouldHaveValues => Catalog.AttributeControlTypeExtensions.HasValues(AttributeControlType);
    }

    public abstract class BaseAttributeValue : BaseEntity
    {
        public int AttributeId { get; set; }
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    /// <summary>
    /// The platform's FileUpload (30) is absent, so that value has no name in this stub.
    /// </summary>
    public enum AttributeControlType
    {
        DropdownList = 1, RadioList = 2, Checkboxes = 3, TextBox = 4, MultilineTextbox = 10, Datepicker = 20,
        ColorSquares = 40, ImageSquares = 45, ReadonlyCheckboxes = 50
    }

    public static class AttributeControlTypeExtensions
    {
        /// <summary>Whether the control picks among predefined values (unlike text boxes and date pickers).</summary>
        public static bool HasValues(this AttributeControlType type) =>
            type is not (AttributeControlType.TextBox or AttributeControlType.MultilineTextbox or AttributeControlType.Datepicker);
    }

    public enum ProductType { SimpleProduct = 5, GroupedProduct = 10 }

    /// <summary>
    /// Unlike the platform's Product, this class implements neither IAclSupported nor
    /// IStoreMappingSupported.
    /// </summary>
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public int ProductTypeId { get; set; }
        public ProductType ProductType { get => (ProductType)ProductTypeId; set => ProductTypeId = (int)value; }
        public bool Published { get; set; }
        public decimal Price { get; set; }
        public decimal Weight { get; set; }
        public decimal Length { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public bool IsFreeShipping { get; set; }
        public int VendorId { get; set; }
        public int WarehouseId { get; set; }
        public bool UseMultipleWarehouses { get; set; }
    }

    /// <summary>
    /// The platform's Category implements IAclSupported and IStoreMappingSupported; this one
    /// implements neither.
    /// </summary>
    public class Category : BaseEntity
    {
        public string Name { get; set; }
        public int ParentCategoryId { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
    }

    public class Manufacturer : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
    }

    public class ProductAttribute : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductAttributeMapping : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductAttributeId { get; set; }
        public string TextPrompt { get; set; }
        public bool IsRequired { get; set; }
        public int AttributeControlTypeId { get; set; }
        public AttributeControlType AttributeControlType { get => (AttributeControlType)AttributeControlTypeId; set => AttributeControlTypeId = (int)value; }
    }

    public class ProductAttributeValue : BaseEntity
    {
        public int ProductAttributeMappingId { get; set; }
        public string Name { get; set; }
        public string ColorSquaresRgb { get; set; }
        public bool IsPreSelected { get; set; }
    }

    public class SpecificationAttribute : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class SpecificationAttributeOption : BaseEntity
    {
        public int SpecificationAttributeId { get; set; }
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductSpecificationAttribute : BaseEntity
    {
        public int ProductId { get; set; }
        public int SpecificationAttributeOptionId { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string Address1 { get; set; }
        public string City { get; set; }
        public string ZipPostalCode { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? BillingAddressId { get; set; }
        public string CustomCustomerAttributesXML { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public class CustomerAttribute : Attributes.BaseAttribute
    {
    }

    public class CustomerAttributeValue : Attributes.BaseAttributeValue
    {
    }

    public static class NopCustomerDefaults
    {
        public const string AdministratorsRoleName = "Administrators";
        public const string RegisteredRoleName = "Registered";
        public const string CheckoutAttributes = "CheckoutAttributes";
        public const string SelectedShippingOptionAttribute = "SelectedShippingOption";
        public const string DiscountCouponCodeAttribute = "DiscountCouponCode";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
        public int NumericIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    /// <summary>
    /// The platform also has AssignedToSkus, AssignedToCategories, AssignedToManufacturers and
    /// AssignedToShipping, which do not exist here.
    /// </summary>
    public enum DiscountType { AssignedToOrderTotal = 1, AssignedToOrderSubTotal = 20 }

    public class Discount : BaseEntity
    {
        public string Name { get; set; }
        public int DiscountTypeId { get; set; }
        public DiscountType DiscountType { get => (DiscountType)DiscountTypeId; set => DiscountTypeId = (int)value; }
        public bool UsePercentage { get; set; }
        public decimal DiscountPercentage { get; set; }
        public decimal DiscountAmount { get; set; }
        public bool RequiresCouponCode { get; set; }
        public string CouponCode { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    /// <summary>
    /// The platform's Fatal level (50) is missing here.
    /// </summary>
    public enum LogLevel { Debug = 10, Information = 20, Warning = 30, Error = 40 }

    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ActivityLog : BaseEntity
    {
        public string SystemKeyword { get; set; }
        public int? EntityId { get; set; }
        public string EntityName { get; set; }
        public int CustomerId { get; set; }
        public string Comment { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public class Order : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int OrderStatusId { get; set; }
        public decimal OrderTotal { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
    }

    public class CheckoutAttribute : Attributes.BaseAttribute
    {
    }

    public class CheckoutAttributeValue : Attributes.BaseAttributeValue
    {
    }

    /// <summary>
    /// This class has no properties, unlike the platform's shopping cart settings.
    /// </summary>
    public class ShoppingCartSettings : Nop.Core.Configuration.ISettings
    {
    }
}

namespace Nop.Core.Domain.Security
{
    public interface IAclSupported
    {
        bool SubjectToAcl { get; set; }
    }

    public class AclRecord : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int CustomerRoleId { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingMethod : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ShippingMethodCountryMapping : BaseEntity
    {
        public int ShippingMethodId { get; set; }
        public int CountryId { get; set; }
    }

    public class Warehouse : BaseEntity
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Only three members are kept; the platform's ShippingOption also has Description and
    /// TransitDays, among others.
    /// </summary>
    public class ShippingOption
    {
        public string ShippingRateComputationMethodSystemName { get; set; }
        public decimal Rate { get; set; }
        public string Name { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProviderSystemName { get; set; }
        public decimal PickupFee { get; set; }
    }

    /// <summary>
    /// This class has no properties, unlike the platform's shipping settings.
    /// </summary>
    public class ShippingSettings : Nop.Core.Configuration.ISettings
    {
    }
}

namespace Nop.Core.Domain.Stores
{
    public interface IStoreMappingSupported
    {
        bool LimitedToStores { get; set; }
    }

    public class Store : BaseEntity
    {
        public string Name { get; set; }
    }

    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType { IncludingTax = 0, ExcludingTax = 10 }

    /// <summary>
    /// Only these two of the platform's many tax settings exist here.
    /// </summary>
    public class TaxSettings : Nop.Core.Configuration.ISettings
    {
        public TaxDisplayType TaxDisplayType { get; set; }
        public bool ForceTaxExclusionFromOrderSubtotal { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public class Vendor : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }
}
