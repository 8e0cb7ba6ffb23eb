/*
 * Starts a fresh host and checks what its first start installs. Each of the four plugin tables
 * must have exactly the columns its mapping declares. The plugin settings must load with version
 * 124 and disabled, and the menu resource must have its text.
 */
using MelveVo.Plugin.Shipping.ShippingRules;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using LinqToDB.Data;

namespace Tests;

public class InstallTests
{
    [Fact]
    public async Task FirstStartInstallsTablesSettingsAndLocaleStrings()
    {
        using var app = new ExampleApp();
        await app.RunAsync(async services =>
        {
            var db = services.GetRequiredService<NopDataConnection>();
            foreach (var entity in new[] { typeof(ShippingRule), typeof(ShippingRuleCouponCode), typeof(ShippingRuleProduct), typeof(ShippingRuleRequirement) })
            {
                // The table name comes from the compatibility manager, so it matches what the
                // mapping actually created.
                var columns = db.Query<string>($"select name from pragma_table_info('{NameCompatibilityManager.GetTableName(entity)}')").ToList();
                // Both lists are sorted, so column order is ignored, but any extra or missing
                // column fails.
                Assert.Equal(NopMappingSchema.ColumnProperties(entity).Select(p => p.Name).Order(), columns.Order());
            }

            var settings = (ShippingRulesSettings)services.GetRequiredService<ISettingService>().LoadSetting(typeof(ShippingRulesSettings));
            Assert.Equal(124, settings.Version);
            Assert.False(settings.Enabled);
            Assert.Equal("Shipping rules", await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.Custom.Sample.Menu"));
        });
    }
}
