// The example's shipping providers: a rate provider whose methods are the store's shipping methods, priced by
// the example's "examplerateprovider.rates" setting, and a pickup provider whose points and fees are the
// "examplepickupprovider.points" setting (both JSON: name to price).
using Newtonsoft.Json;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;

namespace Example;

public class ExampleRateProvider(IRepository<ShippingMethod> shippingMethods, ISettingService settingService) : IShippingRateComputationMethod
{
    /// <summary>
    /// Read here and written by ExampleStore.SeedAsync, which seeds it as Ground 10 and Express 25.
    /// </summary>
    public const string RatesKey = "ExampleRateProvider.Rates";

    public PluginDescriptor PluginDescriptor { get; } = new() { SystemName = "Shipping.ExampleRates", FriendlyName = "Example rates" };

    public async Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest getShippingOptionRequest)
    {
        // If the setting is missing, the default "{}" gives an empty dictionary and no option is
        // offered.
        var rates = JsonConvert.DeserializeObject<Dictionary<string, decimal>>(await settingService.GetSettingByKeyAsync(RatesKey, "{}"));
        var response = new GetShippingOptionResponse();
        // Methods go in DisplayOrder, and a method becomes an option only when its exact Name is a
        // key in the rates. With the seeded data the response holds Ground at 10 then Express at
        // 25, and a method named "ground" would get nothing.
        foreach (var method in shippingMethods.Table.OrderBy(m => m.DisplayOrder).ToList())
            if (rates.TryGetValue(method.Name, out var rate))
                response.ShippingOptions.Add(new ShippingOption { Name = method.Name, Rate = rate });
        return response;
    }
}

public class ExamplePickupProvider(ISettingService settingService) : IPickupPointProvider
{
    /// <summary>
    /// Read here and written by ExampleStore.SeedAsync as Downtown store 3 and Airport locker 1.5.
    /// </summary>
    public const string PointsKey = "ExamplePickupProvider.Points";

    public PluginDescriptor PluginDescriptor { get; } = new() { SystemName = "Pickup.ExamplePoints", FriendlyName = "Example pickup points" };

    public async Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address)
    {
        var points = JsonConvert.DeserializeObject<Dictionary<string, decimal>>(await settingService.GetSettingByKeyAsync(PointsKey, "{}"));
        // Each entry becomes one point whose Id and Name are both the key and whose PickupFee is
        // the value; the cart and address play no part.
        return new GetPickupPointsResponse
        {
            PickupPoints = points.Select(p => new PickupPoint { Id = p.Key, Name = p.Key, PickupFee = p.Value }).ToList()
        };
    }
}
