/*
 * Covers the plugin's life on a real host. The first test uninstalls and then reinstalls through
 * the admin endpoints and checks tables, settings and resources each time. The second test winds a
 * fresh database back to an earlier state, copies it and starts a second host on the copy, whose
 * start must bring it up to date. The third test checks the warning on the admin home page.
 */
using LinqToDB.Data;
using MelveVo.Plugin.Shipping.ShippingRules;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Tests;

public class PluginLifeTests
{
    private const string SystemName = "MelveVo.Plugin.Shipping.ShippingRules";

    /// <summary>
    /// sqlite_master lists tables and indexes alike, so this returns every schema object whose name
    /// starts with ShippingRule.
    /// </summary>
    private static Task<List<string>> TablesAsync(ExampleApp app) => app.RunAsync(async services =>
        services.GetRequiredService<NopDataConnection>().Query<string>("select name from sqlite_master where name like 'ShippingRule%' order by name").ToList());

    [Fact]
    public async Task UninstallRemovesEverythingAndInstallWorksAgain()
    {
        using var app = new ExampleApp();
        var client = app.CreateClient();

        (await client.PostAsync("/Admin/Home/Uninstall", new FormUrlEncodedContent(new Dictionary<string, string> { ["systemName"] = SystemName }))).EnsureSuccessStatusCode();
        Assert.Empty(await TablesAsync(app));
        await app.RunAsync(async services =>
        {
            // The default 0 comes back only when the setting row is gone.
            Assert.Equal(0, await services.GetRequiredService<ISettingService>().GetSettingByKeyAsync("ShippingRulesSettings.Version", 0));
            // Getting the key itself back shows that the localized string was removed.
            Assert.Equal("Plugins.Custom.Sample.Menu", await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.Custom.Sample.Menu"));
        });

        (await client.PostAsync("/Admin/Home/Install", new FormUrlEncodedContent(new Dictionary<string, string> { ["systemName"] = SystemName }))).EnsureSuccessStatusCode();
        Assert.Equal(4, (await TablesAsync(app)).Count);
        await app.RunAsync(async services =>
        {
            var rulesService = services.GetRequiredService<IShippingRulesService>();
            var rule = new ShippingRule { Name = "After reinstall" };
            await rulesService.InsertShippingRuleAsync(rule);
            // Uses rule.Id after the insert, so the insert must fill in the key; the coupon row
            // also proves the coupon table works again.
            await rulesService.InsertShippingRuleCouponCodeAsync(new ShippingRuleCouponCode { ShippingRuleId = rule.Id, CouponCode = "CODE" });
            Assert.Equal(124, await services.GetRequiredService<ISettingService>().GetSettingByKeyAsync("ShippingRulesSettings.Version", 0));
        });
    }

    [Fact]
    public async Task StartOnAnEarlierVersionsDatabaseUpdatesThePlugin()
    {
        // Uses a separate path so the copy outlives the first host, whose dispose deletes its own
        // file.
        var earlier = Path.Combine(Path.GetTempPath(), $"shipping-rules-earlier-{Guid.NewGuid():N}.db");
        using (var app = new ExampleApp())
        {
            await app.RunAsync(async services =>
            {
                var db = services.GetRequiredService<NopDataConnection>();
                // Drops the two columns, the migration record, the stored versions and the menu
                // resource, so the second host finds an earlier install.
                db.Execute("alter table ShippingRule drop column OrderSubTotalFrom");
                db.Execute("alter table ShippingRule drop column OrderSubTotalTo");
                db.Execute("delete from VersionInfo where Description = 'MelveVo.ShippingRules 120 schema'");
                // SQLite's = is case-sensitive, so the names are written in the lowercase form of
                // the stored rows.
                db.Execute("update Setting set Value = '120' where Name = 'shippingrulessettings.version'");
                db.Execute($"update Setting set Value = '1.20' where Name = 'pluginservice.installed.{SystemName.ToLowerInvariant()}'");
                db.Execute("delete from LocaleStringResource where ResourceName = 'Plugins.Custom.Sample.Menu'");
            });
            // The copy is taken inside the using block, before dispose deletes the source file.
            File.Copy(app.DatabasePath, earlier);
        }

        using var updated = new ExampleApp(earlier);
        await updated.RunAsync(async services =>
        {
            var db = services.GetRequiredService<NopDataConnection>();
            Assert.Equal(2, db.Query<string>("select name from pragma_table_info('ShippingRule') where name like 'OrderSubTotal%'").Count());
            Assert.Equal(2, db.Query<int>("select count(*) from VersionInfo").Single());
            var settings = (ShippingRulesSettings)services.GetRequiredService<ISettingService>().LoadSetting(typeof(ShippingRulesSettings));
            Assert.Equal(124, settings.Version);
            // The mixed-case key is read through the setting service, unlike the raw lowercase
            // update above.
            Assert.Equal("1.24", await services.GetRequiredService<ISettingService>().GetSettingByKeyAsync<string>($"PluginService.Installed.{SystemName}"));
            Assert.Equal("Shipping rules", await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.Custom.Sample.Menu"));
        });
    }

    [Fact]
    public async Task SystemWarningsShowTheLicenceLineWhileNoKeyIsSet()
    {
        using var app = new ExampleApp();
        // A plain GET on the admin home is enough, because the warning line is rendered into that
        // page.
        var home = await app.CreateClient().GetStringAsync("/Admin");
        Assert.Contains("MelveVo.ShippingRules - No licence key is set", home);
    }
}
