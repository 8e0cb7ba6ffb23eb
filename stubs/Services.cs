// Stand-in for the host platform's services (Nop.Services.*): the members that the plug-in and the example call,
// each doing its work on the stand-in's database. Attribute XML is the stand-in's own plain format:
// <Attributes><Attribute ID="1"><Value>2</Value></Attribute></Attributes>.
using System.Linq.Expressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Attributes;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Discounts;

namespace Nop.Services
{
    /// <summary>Reads and writes the stand-in's attribute XML.</summary>
    public static class AttributesXml
    {
        public static string Add(string attributesXml, int id, string value)
        {
            var root = string.IsNullOrEmpty(attributesXml) ? new XElement("Attributes") : XElement.Parse(attributesXml);
            var attribute = root.Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("ID") == id.ToString());
            if (attribute == null)
                root.Add(attribute = new XElement("Attribute", new XAttribute("ID", id)));
            attribute.Add(new XElement("Value", value));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        public static string Remove(string attributesXml, int id)
        {
            if (string.IsNullOrEmpty(attributesXml))
                return attributesXml;
            var root = XElement.Parse(attributesXml);
            root.Elements("Attribute").Where(a => (string)a.Attribute("ID") == id.ToString()).Remove();
            return root.ToString(SaveOptions.DisableFormatting);
        }

        public static IList<int> ParseIds(string attributesXml) => string.IsNullOrEmpty(attributesXml) ? []
            : XElement.Parse(attributesXml).Elements("Attribute").Select(a => (int)a.Attribute("ID")).ToList();

        public static IList<string> ParseValues(string attributesXml, int id) => string.IsNullOrEmpty(attributesXml) ? []
            : XElement.Parse(attributesXml).Elements("Attribute").Where(a => (int)a.Attribute("ID") == id)
                .SelectMany(a => a.Elements("Value")).Select(v => v.Value).ToList();
    }
}

namespace Nop.Services.Attributes
{
    public interface IAttributeService<TAttribute, TAttributeValue> where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
    {
        Task<IList<TAttribute>> GetAllAttributesAsync();
        Task<TAttributeValue> GetAttributeValueByIdAsync(int attributeValueId);
    }

    public class AttributeService<TAttribute, TAttributeValue>(IRepository<TAttribute> attributes, IRepository<TAttributeValue> values)
        : IAttributeService<TAttribute, TAttributeValue> where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
    {
        public async Task<IList<TAttribute>> GetAllAttributesAsync() => await attributes.Table.OrderBy(a => a.DisplayOrder).ToListAsync();

        public Task<TAttributeValue> GetAttributeValueByIdAsync(int attributeValueId) => values.GetByIdAsync(attributeValueId);
    }

    public interface IAttributeParser<TAttribute, TAttributeValue> where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
    {
        Task<IList<TAttribute>> ParseAttributesAsync(string attributesXml);
        IList<string> ParseValues(string attributesXml, int attributeId);
        string AddAttribute(string attributesXml, TAttribute attribute, string value);
    }

    public class AttributeParser<TAttribute, TAttributeValue>(IRepository<TAttribute> attributes)
        : IAttributeParser<TAttribute, TAttributeValue> where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
    {
        public async Task<IList<TAttribute>> ParseAttributesAsync(string attributesXml)
        {
            var ids = AttributesXml.ParseIds(attributesXml);
            return await attributes.Table.Where(a => ids.Contains(a.Id)).ToListAsync();
        }

        public IList<string> ParseValues(string attributesXml, int attributeId) => AttributesXml.ParseValues(attributesXml, attributeId);

        public string AddAttribute(string attributesXml, TAttribute attribute, string value) => AttributesXml.Add(attributesXml, attribute.Id, value);
    }
}

namespace Nop.Services.Caching
{
    public abstract class CacheEventConsumer<TEntity> : IConsumer<EntityInsertedEvent<TEntity>>,
        IConsumer<EntityUpdatedEvent<TEntity>>, IConsumer<EntityDeletedEvent<TEntity>> where TEntity : BaseEntity
    {
        protected virtual Task ClearCacheAsync(TEntity entity) => Task.CompletedTask;

        protected Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters) =>
            EngineContext.Current.Resolve<Core.Caching.IStaticCacheManager>().RemoveByPrefixAsync(prefix, prefixParameters);

        public Task HandleEventAsync(EntityInsertedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);

        public Task HandleEventAsync(EntityUpdatedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);

        public Task HandleEventAsync(EntityDeletedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
    }
}

namespace Nop.Services.Catalog
{
    /// <summary>
    /// The stub has only two rounding members, while nopCommerce's RoundingType has more.
    /// </summary>
    public enum RoundingType { Rounding001 = 0, Rounding01Up = 1 }

    public interface IPriceCalculationService
    {
        decimal Round(decimal value, RoundingType roundingType);
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>Rounding001: to the cent; Rounding01Up: up to the next tenth.</summary>
        public decimal Round(decimal value, RoundingType roundingType) => roundingType == RoundingType.Rounding01Up
            ? Math.Ceiling(value * 10) / 10
            : Math.Round(value, 2);
    }

    public static class ProductAttributeMappingExtensions
    {
        public static bool ShouldHaveValues(this ProductAttributeMapping mapping) => mapping.AttributeControlType.HasValues();

        /// <summary>The stand-in has no attribute conditions, so every attribute can be combined.</summary>
        public static bool IsNonCombinable(this ProductAttributeMapping mapping) => false;
    }

    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public class ProductService(IRepository<Product> products) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => products.GetByIdAsync(productId);
    }

    public interface ICategoryService
    {
        Task<IList<Category>> GetAllCategoriesAsync();
        Task<IList<Category>> GetAllCategoriesByParentCategoryIdAsync(int parentCategoryId, bool showHidden = false);
        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
        Task<string> GetFormattedBreadCrumbAsync(Category category);
    }

    public class CategoryService(IRepository<Category> categories, IRepository<ProductCategory> productCategories) : ICategoryService
    {
        public async Task<IList<Category>> GetAllCategoriesAsync() => await categories.Table.OrderBy(c => c.Name).ToListAsync();

        /// <summary>
        /// showHidden is ignored here, so unpublished categories are returned too. nopCommerce
        /// leaves them out unless showHidden is true.
        /// </summary>
        public async Task<IList<Category>> GetAllCategoriesByParentCategoryIdAsync(int parentCategoryId, bool showHidden = false) =>
            await categories.Table.Where(c => c.ParentCategoryId == parentCategoryId).OrderBy(c => c.Id).ToListAsync();

        /// <summary>
        /// showHidden is ignored, so mappings to unpublished categories are returned as well.
        /// nopCommerce drops those unless showHidden is true.
        /// </summary>
        public async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false) =>
            await productCategories.Table.Where(pc => pc.ProductId == productId).ToListAsync();

        public async Task<string> GetFormattedBreadCrumbAsync(Category category)
        {
            var names = new List<string>();
            for (var current = category; current != null && names.Count < 100; current = await categories.GetByIdAsync(current.ParentCategoryId))
                names.Insert(0, current.Name);
            return string.Join(" >> ", names);
        }
    }

    public interface IManufacturerService
    {
        Task<IList<Manufacturer>> GetAllManufacturersAsync(int pageSize = int.MaxValue);
        Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
    }

    public class ManufacturerService(IRepository<Manufacturer> manufacturers, IRepository<ProductManufacturer> productManufacturers) : IManufacturerService
    {
        public async Task<IList<Manufacturer>> GetAllManufacturersAsync(int pageSize = int.MaxValue) =>
            await manufacturers.Table.OrderBy(m => m.DisplayOrder).Take(pageSize).ToListAsync();

        public async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false) =>
            await productManufacturers.Table.Where(pm => pm.ProductId == productId).ToListAsync();
    }

    public interface ISpecificationAttributeService
    {
        Task<IList<SpecificationAttribute>> GetSpecificationAttributesAsync(int pageIndex = 0, int pageSize = int.MaxValue);
        Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
        Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId);
        Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId);
        Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0);
    }

    public class SpecificationAttributeService(IRepository<SpecificationAttribute> attributes,
        IRepository<SpecificationAttributeOption> options, IRepository<ProductSpecificationAttribute> productAttributes) : ISpecificationAttributeService
    {
        public async Task<IList<SpecificationAttribute>> GetSpecificationAttributesAsync(int pageIndex = 0, int pageSize = int.MaxValue) =>
            await attributes.GetAllPagedAsync(q => q.OrderBy(a => a.DisplayOrder), pageIndex, pageSize);

        public Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) => attributes.GetByIdAsync(specificationAttributeId);

        public Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId) => options.GetByIdAsync(specificationAttributeOptionId);

        public async Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId) =>
            await options.Table.Where(o => o.SpecificationAttributeId == specificationAttributeId).ToListAsync();

        /// <summary>
        /// A productId of 0 matches only rows whose ProductId is 0, so the default argument returns
        /// nothing here. nopCommerce skips the product filter when productId is 0 and returns the
        /// rows of every product.
        /// </summary>
        public async Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0) =>
            await productAttributes.Table.Where(a => a.ProductId == productId).ToListAsync();
    }

    public interface IProductAttributeService
    {
        Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
        Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);
        Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId);
    }

    public class ProductAttributeService(IRepository<ProductAttribute> attributes,
        IRepository<ProductAttributeMapping> mappings, IRepository<ProductAttributeValue> values) : IProductAttributeService
    {
        public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => attributes.GetByIdAsync(productAttributeId);

        public async Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId) =>
            await mappings.Table.Where(m => m.ProductId == productId).OrderBy(m => m.Id).ToListAsync();

        public async Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId) =>
            await values.Table.Where(v => v.ProductAttributeMappingId == productAttributeMappingId).OrderBy(v => v.Id).ToListAsync();
    }

    public interface IProductAttributeParser
    {
        string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value);
        string RemoveProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping);
        Task<bool?> IsConditionMetAsync(ProductAttributeMapping productAttributeMapping, string selectedAttributesXml);
        Task<bool> AreProductAttributesEqualAsync(string attributesXml1, string attributesXml2, bool ignoreNonCombinableAttributes);
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        public string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value) =>
            AttributesXml.Add(attributesXml, productAttributeMapping.Id, value);

        public string RemoveProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping) =>
            AttributesXml.Remove(attributesXml, productAttributeMapping.Id);

        /// <summary>The stand-in has no attribute conditions: null means "no condition".</summary>
        public Task<bool?> IsConditionMetAsync(ProductAttributeMapping productAttributeMapping, string selectedAttributesXml) => Task.FromResult<bool?>(null);

        public Task<bool> AreProductAttributesEqualAsync(string attributesXml1, string attributesXml2, bool ignoreNonCombinableAttributes)
        {
            static HashSet<string> Pairs(string xml) => AttributesXml.ParseIds(xml)
                .SelectMany(id => AttributesXml.ParseValues(xml, id).Select(v => $"{id}:{v.Trim()}")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return Task.FromResult(Pairs(attributesXml1).SetEquals(Pairs(attributesXml2)));
        }
    }

    public interface IProductAttributeFormatter
    {
        Task<string> FormatAttributesAsync(Product product, string attributesXml);
    }

    public class ProductAttributeFormatter(IProductAttributeService productAttributeService) : IProductAttributeFormatter
    {
        public async Task<string> FormatAttributesAsync(Product product, string attributesXml)
        {
            var lines = new List<string>();
            foreach (var mapping in await productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id))
            {
                var selected = AttributesXml.ParseValues(attributesXml, mapping.Id);
                if (!selected.Any())
                    continue;
                var values = await productAttributeService.GetProductAttributeValuesAsync(mapping.Id);
                var texts = mapping.ShouldHaveValues()
                    ? selected.Select(v => values.FirstOrDefault(pv => pv.Id.ToString() == v)?.Name ?? v)
                    : selected;
                var attribute = await productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
                lines.Add($"{attribute?.Name}: {string.Join(", ", texts)}");
            }
            return string.Join("<br />", lines);
        }
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService(IRepository<Address> addresses) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => addresses.GetByIdAsync(addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Keeps strings as they are and any other value as JSON.</summary>
    public class GenericAttributeService(IRepository<GenericAttribute> attributes) : IGenericAttributeService
    {
        private IQueryable<GenericAttribute> Find(BaseEntity entity, string key, int storeId) => attributes.Table.Where(a =>
            a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name && a.Key == key && a.StoreId == storeId);

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var value = Find(entity, key, storeId).FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return typeof(TPropType) == typeof(string) ? (TPropType)(object)value : JsonConvert.DeserializeObject<TPropType>(value);
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            // A null or empty value is saved as a row holding that value. nopCommerce deletes the
            // existing row, or inserts none, when the value is empty. GetAttributeAsync returns
            // defaultValue in either case, so only the table contents differ.
            var text = value as string ?? (value == null ? null : JsonConvert.SerializeObject(value));
            var attribute = Find(entity, key, storeId).FirstOrDefault();
            if (attribute == null)
                await attributes.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            else
            {
                attribute.Value = text;
                await attributes.UpdateAsync(attribute);
            }
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default);
        Task SetSettingAsync<T>(string key, T value);
        ISettings LoadSetting(Type type);
        Task SaveSettingAsync<T>(T settings) where T : ISettings;
        Task DeleteSettingAsync<T>() where T : ISettings;
    }

    /// <summary>A setting is stored under "{settings class}.{property}", lower case.</summary>
    public class SettingService(IRepository<Setting> settings) : ISettingService
    {
        private static object Convert(string value, Type type) =>
            System.ComponentModel.TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default)
        {
            key = key.Trim().ToLowerInvariant();
            var setting = settings.Table.FirstOrDefault(s => s.Name == key);
            return setting == null ? defaultValue : (T)Convert(setting.Value, typeof(T));
        }

        public async Task SetSettingAsync<T>(string key, T value)
        {
            key = key.Trim().ToLowerInvariant();
            var text = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value) ?? "";
            var setting = settings.Table.FirstOrDefault(s => s.Name == key);
            if (setting == null)
                await settings.InsertAsync(new Setting { Name = key, Value = text });
            else
            {
                setting.Value = text;
                await settings.UpdateAsync(setting);
            }
        }

        public ISettings LoadSetting(Type type)
        {
            var result = (ISettings)Activator.CreateInstance(type);
            var prefix = type.Name.ToLowerInvariant() + ".";
            var stored = settings.Table.Where(s => s.Name.StartsWith(prefix)).ToList();
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
                if (stored.FirstOrDefault(s => s.Name == prefix + property.Name.ToLowerInvariant()) is { } setting)
                    property.SetValue(result, Convert(setting.Value, property.PropertyType));
            return result;
        }

        public async Task SaveSettingAsync<T>(T settingsObject) where T : ISettings
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var key = $"{typeof(T).Name}.{property.Name}";
                var text = System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settingsObject)) ?? "";
                await SetSettingAsync(key, text);
            }
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            foreach (var setting in settings.Table.Where(s => s.Name.StartsWith(prefix)).ToList())
                await settings.DeleteAsync(setting);
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
        Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
        Task<string[]> ParseAppliedDiscountCouponCodesAsync(Customer customer);
    }

    public class CustomerService(IRepository<Customer> customers, IRepository<Address> addresses, IRepository<CustomerRole> roles,
        IRepository<CustomerCustomerRoleMapping> mappings, Common.IGenericAttributeService genericAttributeService) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customers.GetByIdAsync(customerId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => addresses.GetByIdAsync(customer.ShippingAddressId);

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => addresses.GetByIdAsync(customer.BillingAddressId);

        /// <summary>
        /// showHidden is ignored, so inactive roles are listed too. nopCommerce leaves them out
        /// unless showHidden is true.
        /// </summary>
        public async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) => await roles.Table.OrderBy(r => r.Id).ToListAsync();

        public Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId) => roles.GetByIdAsync(customerRoleId);

        /// <summary>
        /// showHidden is ignored here as well, so a customer's inactive roles count too. That
        /// includes the administrators check in PermissionService.AuthorizeAsync.
        /// </summary>
        public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false) =>
            await (from m in mappings.Table join r in roles.Table on m.CustomerRoleId equals r.Id where m.CustomerId == customer.Id select r).ToListAsync();

        /// <summary>The codes are kept comma-separated in the customer's "DiscountCouponCode" attribute.</summary>
        public async Task<string[]> ParseAppliedDiscountCouponCodesAsync(Customer customer) =>
            ((await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.DiscountCouponCodeAttribute)) ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
        Task<Country> GetCountryByAddressAsync(Address address);
    }

    public class CountryService(IRepository<Country> countries) : ICountryService
    {
        /// <summary>
        /// languageId and showHidden are ignored, so unpublished countries are returned too.
        /// nopCommerce hides them unless showHidden is true.
        /// </summary>
        public async Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) => await countries.Table.OrderBy(c => c.Name).ToListAsync();

        public Task<Country> GetCountryByAddressAsync(Address address) => countries.GetByIdAsync(address?.CountryId);
    }

    public interface IStateProvinceService
    {
        Task<IList<StateProvince>> GetStateProvincesAsync(bool showHidden = false);
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    public class StateProvinceService(IRepository<StateProvince> states) : IStateProvinceService
    {
        /// <summary>
        /// showHidden is ignored, so unpublished states and provinces are returned too. nopCommerce
        /// hides them unless showHidden is true.
        /// </summary>
        public async Task<IList<StateProvince>> GetStateProvincesAsync(bool showHidden = false) => await states.Table.OrderBy(s => s.Name).ToListAsync();

        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => states.GetByIdAsync(address?.StateProvinceId);
    }
}

namespace Nop.Services.Discounts
{
    public interface IDiscountService
    {
        Task<IList<Discount>> GetAllDiscountsAsync(DiscountType? discountType = null, bool showHidden = false);
    }

    public class DiscountService(IRepository<Discount> discounts) : IDiscountService
    {
        /// <summary>
        /// showHidden is ignored, so discounts outside their start and end dates are returned as
        /// well. nopCommerce filters those out unless showHidden is true.
        /// </summary>
        public async Task<IList<Discount>> GetAllDiscountsAsync(DiscountType? discountType = null, bool showHidden = false) =>
            await discounts.Table.Where(d => discountType == null || d.DiscountTypeId == (int)discountType).OrderBy(d => d.Id).ToListAsync();
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>Hands each event to every registered consumer of its type.</summary>
    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // An exception from one consumer leaves PublishAsync at once, and the remaining
            // consumers never see the event. nopCommerce catches the exception, logs it and goes
            // on to the next consumer.
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
    }

    /// <summary>The user's time zone is the machine's.</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);

        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) => Task.FromResult(sourceDateTimeKind == DateTimeKind.Utc
            ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dt, DateTimeKind.Utc), TimeZoneInfo.Local)
            : dt);

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector) where TEntity : BaseEntity;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }

    /// <summary>Strings of the working language; a missing one is shown as its key (an enum value as its name).</summary>
    public class LocalizationService(IRepository<LocaleStringResource> resources, IWorkContext workContext) : ILocalizationService
    {
        private async Task<LocaleStringResource> FindAsync(string name)
        {
            var languageId = (await workContext.GetWorkingLanguageAsync()).Id;
            name = name.ToLowerInvariant();
            return resources.Table.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.ToLower() == name);
        }

        public async Task<string> GetResourceAsync(string resourceKey) => (await FindAsync(resourceKey))?.ResourceValue ?? resourceKey;

        /// <summary>
        /// With no resource, the enum member's name is returned as it stands. nopCommerce splits it
        /// into words, so "NotYetShipped" becomes "Not Yet Shipped".
        /// </summary>
        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct =>
            (await FindAsync($"Enums.{typeof(TEnum).FullName}.{enumValue}"))?.ResourceValue ?? enumValue.ToString();

        /// <summary>
        /// This returns the entity's own property value. nopCommerce first looks for a localized
        /// value in the working language and falls back to this one only when there is none.
        /// </summary>
        public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector) where TEntity : BaseEntity =>
            Task.FromResult(keySelector.Compile()(entity));

        /// <summary>
        /// Resources are written for the working language only. Called without a language,
        /// nopCommerce writes each one for every language.
        /// </summary>
        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> localeResources)
        {
            var languageId = (await workContext.GetWorkingLanguageAsync()).Id;
            foreach (var (name, value) in localeResources)
            {
                var resource = await FindAsync(name);
                if (resource == null)
                    await resources.InsertAsync(new LocaleStringResource { LanguageId = languageId, ResourceName = name, ResourceValue = value });
                else
                {
                    resource.ResourceValue = value;
                    await resources.UpdateAsync(resource);
                }
            }
        }

        /// <summary>
        /// Resources are deleted for the working language only, while nopCommerce deletes them in
        /// all languages.
        /// </summary>
        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            foreach (var name in resourceNames)
                if (await FindAsync(name) is { } resource)
                    await resources.DeleteAsync(resource);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger(IRepository<Log> logs) : ILogger
    {
        /// <summary>
        /// The customer argument is ignored, so the entry carries no customer, IP address or page
        /// URL. nopCommerce records these with each log entry.
        /// </summary>
        public Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null) =>
            logs.InsertAsync(new Log { LogLevelId = (int)logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CreatedOnUtc = DateTime.UtcNow });

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? "", customer);
    }

    public interface ICustomerActivityService
    {
        Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null);
    }

    public class CustomerActivityService(IRepository<ActivityLog> activities, IWorkContext workContext) : ICustomerActivityService
    {
        /// <summary>
        /// Every keyword is logged here. nopCommerce returns null without logging when the keyword
        /// has no enabled activity log type.
        /// </summary>
        public async Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null)
        {
            var activity = new ActivityLog
            {
                SystemKeyword = systemKeyword,
                Comment = comment,
                EntityId = entity?.Id,
                EntityName = entity?.GetType().Name,
                CustomerId = (await workContext.GetCurrentCustomerAsync())?.Id ?? 0,
                CreatedOnUtc = DateTime.UtcNow
            };
            await activities.InsertAsync(activity);
            return activity;
        }
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool persistForTheNextRequest = true);
        void ErrorNotification(string message, bool persistForTheNextRequest = true);
    }

    /// <summary>Keeps the notifications in TempData until the admin layout shows them.</summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataFactory) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        /// <summary>
        /// persistForTheNextRequest is ignored by both public methods, so every message goes to
        /// TempData. nopCommerce puts the message in ViewData for the current request when that
        /// flag is false.
        /// </summary>
        private void Add(string type, string message)
        {
            var tempData = tempDataFactory.GetTempData(httpContextAccessor.HttpContext);
            var list = JsonConvert.DeserializeObject<List<string[]>>(tempData[TempDataKey] as string ?? "[]");
            list.Add([type, message]);
            tempData[TempDataKey] = JsonConvert.SerializeObject(list);
        }

        public void SuccessNotification(string message, bool persistForTheNextRequest = true) => Add("success", message);

        public void ErrorNotification(string message, bool persistForTheNextRequest = true) => Add("error", message);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, List<int> osIds = null);
    }

    public class OrderService(IRepository<Order> orders) : IOrderService
    {
        public async Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, List<int> osIds = null) =>
            await orders.Table.Where(o => (storeId == 0 || o.StoreId == storeId) && (customerId == 0 || o.CustomerId == customerId)
                && (osIds == null || osIds.Contains(o.OrderStatusId))).ToListAsync();
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmount, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);

        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, decimal appliedGiftCardsAmount, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
    }

    /// <summary>
    /// Subtotal: product prices times quantities, less the subtotal discounts; total: the subtotal less the order total
    /// discounts. A discount applies when it needs no coupon code or the customer applied its code. The stand-in has no
    /// taxes, gift cards or reward points, and the total leaves shipping out.
    /// </summary>
    public class OrderTotalCalculationService(Catalog.IProductService productService, IDiscountService discountService, ICustomerService customerService) : IOrderTotalCalculationService
    {
        private async Task<(decimal, List<Discount>)> DiscountAsync(IList<ShoppingCartItem> cart, DiscountType type, decimal amount)
        {
            var customer = cart.Any() ? await customerService.GetCustomerByIdAsync(cart[0].CustomerId) : null;
            var codes = customer == null ? Array.Empty<string>() : await customerService.ParseAppliedDiscountCouponCodesAsync(customer);
            var applied = (await discountService.GetAllDiscountsAsync(type))
                .Where(d => !d.RequiresCouponCode || codes.Contains(d.CouponCode, StringComparer.OrdinalIgnoreCase)).ToList();
            // Every qualifying discount is summed. nopCommerce applies only its preferred set and
            // checks dates, requirements and usage limits. For example, 10% plus a fixed 5 on a
            // subtotal of 100 gives 15 here. Math.Min then caps the result at the amount, so 150
            // off 100 yields 100.
            var discount = applied.Sum(d => d.UsePercentage ? amount * d.DiscountPercentage / 100 : d.DiscountAmount);
            return (Math.Min(discount, amount), applied);
        }

        public async Task<(decimal discountAmount, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += ((await productService.GetProductByIdAsync(item.ProductId))?.Price ?? 0) * item.Quantity;
            var (discount, applied) = await DiscountAsync(cart, DiscountType.AssignedToOrderSubTotal, subTotal);
            return (discount, applied, subTotal, subTotal - discount, new SortedDictionary<decimal, decimal>());
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, decimal appliedGiftCardsAmount, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var (_, _, _, subTotal, _) = await GetShoppingCartSubTotalAsync(cart, false);
            var (discount, applied) = await DiscountAsync(cart, DiscountType.AssignedToOrderTotal, subTotal);
            return (subTotal - discount, discount, applied, 0, 0, 0);
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SHIPPING_SETTINGS = "ManageShippingSettings";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Administrators hold every permission; nobody else holds any.</summary>
    public class PermissionService(IWorkContext workContext, ICustomerService customerService) : IPermissionService
    {
        public async Task<bool> AuthorizeAsync(string permissionSystemName) => await workContext.GetCurrentCustomerAsync() is { } customer
            && (await customerService.GetCustomerRolesAsync(customer)).Any(r => r.SystemName == NopCustomerDefaults.AdministratorsRoleName);
    }

    public interface IAclService
    {
        Task<IList<AclRecord>> GetAclRecordsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported;
        Task<int[]> GetCustomerRoleIdsWithAccessAsync(int entityId, string entityName);
        Task InsertAclRecordAsync<TEntity>(TEntity entity, int customerRoleId) where TEntity : BaseEntity, IAclSupported;
        Task DeleteAclRecordAsync(AclRecord aclRecord);
    }

    public class AclService(IRepository<AclRecord> records) : IAclService
    {
        public async Task<IList<AclRecord>> GetAclRecordsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported =>
            await records.Table.Where(r => r.EntityId == entity.Id && r.EntityName == typeof(TEntity).Name).ToListAsync();

        public async Task<int[]> GetCustomerRoleIdsWithAccessAsync(int entityId, string entityName) =>
            (await records.Table.Where(r => r.EntityId == entityId && r.EntityName == entityName).Select(r => r.CustomerRoleId).ToListAsync()).ToArray();

        public Task InsertAclRecordAsync<TEntity>(TEntity entity, int customerRoleId) where TEntity : BaseEntity, IAclSupported =>
            records.InsertAsync(new AclRecord { EntityId = entity.Id, EntityName = typeof(TEntity).Name, CustomerRoleId = customerRoleId });

        public Task DeleteAclRecordAsync(AclRecord aclRecord) => records.DeleteAsync(aclRecord);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(IRepository<Store> stores) : IStoreService
    {
        public async Task<IList<Store>> GetAllStoresAsync() => await stores.Table.OrderBy(s => s.Id).ToListAsync();

        public Task<Store> GetStoreByIdAsync(int storeId) => stores.GetByIdAsync(storeId);
    }

    public interface IStoreMappingService
    {
        Task<IList<StoreMapping>> GetStoreMappingsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;
        Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;
        Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
        Task DeleteStoreMappingAsync(StoreMapping storeMapping);
    }

    public class StoreMappingService(IRepository<StoreMapping> mappings) : IStoreMappingService
    {
        public async Task<IList<StoreMapping>> GetStoreMappingsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported =>
            await mappings.Table.Where(m => m.EntityId == entity.Id && m.EntityName == typeof(TEntity).Name).ToListAsync();

        public async Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported =>
            (await GetStoreMappingsAsync(entity)).Select(m => m.StoreId).ToArray();

        public Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported =>
            mappings.InsertAsync(new StoreMapping { EntityId = entity.Id, EntityName = typeof(TEntity).Name, StoreId = storeId });

        public Task DeleteStoreMappingAsync(StoreMapping storeMapping) => mappings.DeleteAsync(storeMapping);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<TaxDisplayType> GetTaxDisplayTypeAsync();
    }

    public class TaxService(TaxSettings taxSettings) : ITaxService
    {
        public Task<TaxDisplayType> GetTaxDisplayTypeAsync() => Task.FromResult(taxSettings.TaxDisplayType);
    }
}

namespace Nop.Services.Vendors
{
    public interface IVendorService
    {
        Task<IList<Vendor>> GetAllVendorsAsync(int pageSize = int.MaxValue);
    }

    public class VendorService(IRepository<Vendor> vendors) : IVendorService
    {
        public async Task<IList<Vendor>> GetAllVendorsAsync(int pageSize = int.MaxValue) => await vendors.Table.OrderBy(v => v.DisplayOrder).Take(pageSize).ToListAsync();
    }
}
