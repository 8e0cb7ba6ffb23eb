// The example host: the stand-in platform (stubs/) with the shipping rules plug-in, a seeded store, and the
// storefront's part of checkout, which asks IShippingService for a cart at the customer's shipping address.
using Example;
using MelveVo.Plugin.Shipping.ShippingRules;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Web.Framework.Infrastructure.Extensions;

var builder = WebApplication.CreateBuilder(args);
// Hands the host setup the assembly that holds ShippingRulesPlugin.
builder.AddNopHost(typeof(ShippingRulesPlugin).Assembly);
// The two example providers are added as scoped services under the platform's provider interfaces.
builder.Services.AddScoped<IShippingRateComputationMethod, ExampleRateProvider>();
builder.Services.AddScoped<IPickupPointProvider, ExamplePickupProvider>();

var app = builder.Build();
// The seeding method is passed in, and the endpoints below are mapped only after the host has
// started.
await app.StartNopHostAsync(ExampleStore.SeedAsync);
app.MapGet("/", () => Results.Redirect("/Admin"));
// Both checkout endpoints share CheckoutAsync and differ only in the IShippingService call. For
// example, /checkout/shipping-options?customerId=2&items=1:2,3:1:2 asks for options for two
// T-shirts and one Blue Hoodie at customer 2's shipping address.
app.MapGet("/checkout/shipping-options", (int customerId, string items, IServiceProvider services) => CheckoutAsync(services, customerId, items,
    (shippingService, cart, address, customer) => shippingService.GetShippingOptionsAsync(cart, address, customer)));
app.MapGet("/checkout/pickup-points", (int customerId, string items, IServiceProvider services) => CheckoutAsync(services, customerId, items,
    (shippingService, cart, address, customer) => shippingService.GetPickupPointsAsync(cart, address, customer)));
app.Run();

// items: productId:quantity[:attributeValueId;attributeValueId...], comma-separated
static async Task<IResult> CheckoutAsync<T>(IServiceProvider services, int customerId, string items,
    Func<IShippingService, List<ShoppingCartItem>, Address, Customer, Task<T>> askShippingService)
{
    var customerService = services.GetRequiredService<ICustomerService>();
    var customer = await customerService.GetCustomerByIdAsync(customerId);
    // An unknown customer id gives 404 before the items string is parsed.
    if (customer == null)
        return Results.NotFound();
    var storeId = (await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync()).Id;
    var attributeService = services.GetRequiredService<IProductAttributeService>();
    var attributeParser = services.GetRequiredService<IProductAttributeParser>();
    var cart = new List<ShoppingCartItem>();
    // Entries are trimmed and empty ones dropped, so "1:2, ,4" yields two items.
    foreach (var item in items.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        var parts = item.Split(':');
        // Quantity defaults to 1 when only a product id is given; a part that is not an integer
        // makes int.Parse throw FormatException.
        var cartItem = new ShoppingCartItem { CustomerId = customerId, StoreId = storeId, ProductId = int.Parse(parts[0]), Quantity = parts.Length > 1 ? int.Parse(parts[1]) : 1 };
        var valueIds = parts.Length > 2 ? parts[2].Split(';').Select(int.Parse).ToList() : [];
        // Only values that belong to one of the product's own attribute mappings are added, each
        // appended to AttributesXml through the parser; value ids not found there are ignored.
        foreach (var mapping in await attributeService.GetProductAttributeMappingsByProductIdAsync(cartItem.ProductId))
            foreach (var value in (await attributeService.GetProductAttributeValuesAsync(mapping.Id)).Where(v => valueIds.Contains(v.Id)))
                cartItem.AttributesXml = attributeParser.AddProductAttribute(cartItem.AttributesXml, mapping, value.Id.ToString());
        cart.Add(cartItem);
    }
    // The address is the customer's stored shipping address, not anything in the request.
    var address = await customerService.GetCustomerShippingAddressAsync(customer);
    return Results.Json(await askShippingService(services.GetRequiredService<IShippingService>(), cart, address, customer));
}

public partial class Program;
