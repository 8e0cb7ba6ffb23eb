// The example's store, seeded on the first start (ids in creation order, from 1): customers 1 the administrator
// and 2 a registered customer; products 1 T-shirt, 2 Mug, 3 Hoodie (colour attribute: values 1 Red, 2 Blue),
// 4 Sofa; shipping methods Ground 10.00 and Express 25.00; pickup points Downtown store 3.00 and Airport locker 1.50.
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Example;

public static class ExampleStore
{
    /// <summary>
    /// Inserts the whole store through one repository per entity type. The order puts each entity
    /// after those whose Id it stores. It then writes the two example providers' settings and
    /// installs each plug-in descriptor the plug-in service lists.
    /// </summary>
    public static async Task SeedAsync(IServiceProvider services)
    {
        // Resolves IRepository<T> for the entity's type on each call and returns the same instance
        // after insertion, so the caller reads the Id the insert gave it; the later CountryId,
        // ProductId and similar fields depend on that.
        async Task<T> Add<T>(T entity) where T : BaseEntity
        {
            await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
            return entity;
        }

        await Add(new Store { Name = "Example store" });
        await Add(new Language { Name = "English" });

        // Both addresses below use these rows: the shipping address is in New York, United States,
        // and the billing address in Germany, so the two differ in country; Canada is on no
        // address.
        var usa = await Add(new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA", NumericIsoCode = 840 });
        var germany = await Add(new Country { Name = "Germany", TwoLetterIsoCode = "DE", ThreeLetterIsoCode = "DEU", NumericIsoCode = 276 });
        await Add(new Country { Name = "Canada", TwoLetterIsoCode = "CA", ThreeLetterIsoCode = "CAN", NumericIsoCode = 124 });
        var newYork = await Add(new StateProvince { CountryId = usa.Id, Name = "New York", Abbreviation = "NY" });

        // SystemName comes from NopCustomerDefaults, so these rows carry the platform's own
        // administrator and registered role names.
        var administrators = await Add(new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName });
        var registered = await Add(new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName });
        // The administrator has no address ids; only the second customer has a shipping and a
        // billing address.
        var admin = await Add(new Customer { Email = "admin@example.com" });
        var shipping = await Add(new Address { Address1 = "1 Main Street", City = "New York", ZipPostalCode = "10001", CountryId = usa.Id, StateProvinceId = newYork.Id });
        var billing = await Add(new Address { Address1 = "5 Hauptstrasse", City = "Berlin", ZipPostalCode = "10115", CountryId = germany.Id });
        var customer = await Add(new Customer { Email = "customer@example.com", ShippingAddressId = shipping.Id, BillingAddressId = billing.Id });
        // The administrator holds both roles and the customer only Registered.
        await Add(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = administrators.Id });
        await Add(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = registered.Id });
        await Add(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = registered.Id });

        // Shirts is a child of Clothing. The T-shirt is placed in Shirts, the Hoodie directly in
        // Clothing, and the Mug and Sofa in no category.
        var clothing = await Add(new Category { Name = "Clothing" });
        var shirts = await Add(new Category { Name = "Shirts", ParentCategoryId = clothing.Id });
        var acme = await Add(new Manufacturer { Name = "Acme" });
        // Only the T-shirt gets this vendor and the manufacturer; all four products share the one
        // warehouse.
        var vendor = await Add(new Vendor { Name = "Acme Outlet" });
        var warehouse = await Add(new Warehouse { Name = "Main warehouse" });

        // Weights run from 0.5 for the Mug to 60 for the Sofa, and the Sofa's length of 200 is the
        // largest dimension seeded.
        var tshirt = await Add(new Product { ProductType = ProductType.SimpleProduct, Published = true, Name = "T-shirt", Sku = "TS-1", Price = 20, Weight = 1, Length = 30, Width = 20, Height = 2, VendorId = vendor.Id, WarehouseId = warehouse.Id });
        var mug = await Add(new Product { ProductType = ProductType.SimpleProduct, Published = true, Name = "Mug", Sku = "MG-1", Price = 8, Weight = 0.5m, Length = 10, Width = 10, Height = 10, WarehouseId = warehouse.Id });
        var hoodie = await Add(new Product { ProductType = ProductType.SimpleProduct, Published = true, Name = "Hoodie", Sku = "HD-1", Price = 45, Weight = 1.5m, Length = 40, Width = 30, Height = 5, WarehouseId = warehouse.Id });
        await Add(new Product { ProductType = ProductType.SimpleProduct, Published = true, Name = "Sofa", Sku = "SF-1", Price = 900, Weight = 60, Length = 200, Width = 90, Height = 80, WarehouseId = warehouse.Id });
        await Add(new ProductCategory { ProductId = tshirt.Id, CategoryId = shirts.Id });
        await Add(new ProductCategory { ProductId = hoodie.Id, CategoryId = clothing.Id });
        await Add(new ProductManufacturer { ProductId = tshirt.Id, ManufacturerId = acme.Id });

        var color = await Add(new ProductAttribute { Name = "Color" });
        // The required colour dropdown is the only product attribute. With Red and Blue getting
        // value ids 1 and 2, the checkout items string 3:1:2 puts one Blue Hoodie in the cart.
        var hoodieColor = await Add(new ProductAttributeMapping { ProductId = hoodie.Id, ProductAttributeId = color.Id, TextPrompt = "Choose a colour", IsRequired = true, AttributeControlType = AttributeControlType.DropdownList });
        await Add(new ProductAttributeValue { ProductAttributeMappingId = hoodieColor.Id, Name = "Red" });
        await Add(new ProductAttributeValue { ProductAttributeMappingId = hoodieColor.Id, Name = "Blue" });

        // Cotton is attached to the T-shirt and Ceramic to the Mug; the Hoodie and Sofa have no
        // specification option.
        var material = await Add(new SpecificationAttribute { Name = "Material" });
        var cotton = await Add(new SpecificationAttributeOption { SpecificationAttributeId = material.Id, Name = "Cotton" });
        var ceramic = await Add(new SpecificationAttributeOption { SpecificationAttributeId = material.Id, Name = "Ceramic" });
        await Add(new ProductSpecificationAttribute { ProductId = tshirt.Id, SpecificationAttributeOptionId = cotton.Id });
        await Add(new ProductSpecificationAttribute { ProductId = mug.Id, SpecificationAttributeOptionId = ceramic.Id });

        // Takes 10 percent off the order total and requires coupon code SAVE10.
        await Add(new Discount { Name = "Ten percent off", DiscountType = DiscountType.AssignedToOrderTotal, UsePercentage = true, DiscountPercentage = 10, RequiresCouponCode = true, CouponCode = "SAVE10" });
        // The checkout and customer attributes are each a dropdown with two values.
        var giftWrapping = await Add(new CheckoutAttribute { Name = "Gift wrapping", AttributeControlType = AttributeControlType.DropdownList });
        await Add(new CheckoutAttributeValue { AttributeId = giftWrapping.Id, Name = "Yes" });
        await Add(new CheckoutAttributeValue { AttributeId = giftWrapping.Id, Name = "No" });
        var companyType = await Add(new CustomerAttribute { Name = "Company type", AttributeControlType = AttributeControlType.DropdownList });
        await Add(new CustomerAttributeValue { AttributeId = companyType.Id, Name = "Business" });
        await Add(new CustomerAttributeValue { AttributeId = companyType.Id, Name = "Private" });

        // These names must match the keys of the rates setting written below, since
        // ExampleRateProvider looks rates up by method name; DisplayOrder puts Ground before
        // Express.
        await Add(new ShippingMethod { Name = "Ground", DisplayOrder = 1 });
        await Add(new ShippingMethod { Name = "Express", DisplayOrder = 2 });
        var settingService = services.GetRequiredService<ISettingService>();
        await settingService.SetSettingAsync(ExampleRateProvider.RatesKey, JsonConvert.SerializeObject(new Dictionary<string, decimal> { ["Ground"] = 10, ["Express"] = 25 }));
        await settingService.SetSettingAsync(ExamplePickupProvider.PointsKey, JsonConvert.SerializeObject(new Dictionary<string, decimal> { ["Downtown store"] = 3, ["Airport locker"] = 1.5m }));

        // Runs after all data and settings exist; each descriptor the plug-in service lists is
        // installed in turn.
        var pluginService = services.GetRequiredService<IPluginService>();
        foreach (var descriptor in pluginService.GetPluginDescriptors())
            await pluginService.InstallPluginAsync(descriptor);
    }
}
