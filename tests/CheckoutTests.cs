using MelveVo.Plugin.Shipping.ShippingRules;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace Tests;

public class CheckoutTests : IDisposable
{
    private readonly ExampleApp _app = new();

    public void Dispose() => _app.Dispose();

    private Task EnableAsync(bool enabled = true) => _app.RunAsync(services =>
        services.GetRequiredService<ISettingService>().SetSettingAsync("ShippingRulesSettings.Enabled", enabled));

    private Task<ShippingRule> AddRuleAsync(ShippingRule rule) => _app.RunAsync(async services =>
    {
        rule.Name ??= "Rule";
        rule.IsActive = true;
        await services.GetRequiredService<IShippingRulesService>().InsertShippingRuleAsync(rule);
        return rule;
    });

    private async Task<Dictionary<string, decimal>> ShippingOptionsAsync(string items = "1:1", int customerId = ExampleApp.CustomerId)
    {
        var json = await _app.GetJsonAsync($"/checkout/shipping-options?customerId={customerId}&items={items}");
        return json.GetProperty("shippingOptions").EnumerateArray().ToDictionary(o => o.GetProperty("name").GetString(), o => o.GetProperty("rate").GetDecimal());
    }

    [Fact]
    public async Task ActiveRuleReplacesTheRateOfItsMethod()
    {
        await EnableAsync();
        await AddRuleAsync(new ShippingRule { CalculationType = CalculationType.Replace, Rate = 4, IncludeShippingMethods = "Ground" });

        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 4, ["Express"] = 25 }, await ShippingOptionsAsync());
    }
}
