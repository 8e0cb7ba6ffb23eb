/*
 * Checks how stored shipping rules change the shipping options and pickup points that the example
 * checkout endpoints return. Rules, coupon codes, products, requirements, settings and customer
 * attributes are written straight through the services inside App.RunAsync scopes. A GET to a
 * checkout endpoint is then read back as a name-to-rate dictionary. Most tests build on the rule
 * AddRuleAsync inserts, which sets Ground to 1, so AppliesAsync can tell whether the rule took
 * effect from Ground being exactly 1; the tests expect Ground at 10 and Express at 25 when no rule
 * reprices them. Updates change the same ShippingRule instance, so each step starts from the state
 * the one before left.
 */
using System.Globalization;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Tests;

public class CheckoutTests : AppTest
{
    /// <summary>
    /// Writes a setting under its full key, as in ShippingRulesSettings.Enabled, inside its own
    /// App.RunAsync scope.
    /// </summary>
    private Task SetSettingAsync(string key, object value) => App.RunAsync(services => services.GetRequiredService<ISettingService>().SetSettingAsync(key, value));

    /// <summary>
    /// Runs task against the rules service in a fresh scope; every rule, code, product and
    /// requirement change below goes through it.
    /// </summary>
    private Task RulesAsync(Func<IShippingRulesService, Task> task) => App.RunAsync(services => task(services.GetRequiredService<IShippingRulesService>()));

    /// <summary>Enables the plug-in and adds an active rule; by default it replaces the rate of Ground with 1.</summary>
    private async Task<ShippingRule> AddRuleAsync(Action<ShippingRule> setUp = null)
    {
        // Every call enables the plug-in first, so no test has to do so before adding a rule.
        await SetSettingAsync("ShippingRulesSettings.Enabled", true);
        var rule = new ShippingRule { Name = "Rule", IsActive = true, CalculationType = CalculationType.Replace, Rate = 1, IncludeShippingMethods = "Ground" };
        // setUp runs before the insert, so its changes are stored with the rule; the same instance
        // is returned, and callers later read its Id and change it again through UpdateRuleAsync.
        setUp?.Invoke(rule);
        await RulesAsync(rules => rules.InsertShippingRuleAsync(rule));
        return rule;
    }

    private Task UpdateRuleAsync(ShippingRule rule, Action<ShippingRule> change)
    {
        // change edits the caller's instance, so later steps of a test start from everything
        // changed so far.
        change(rule);
        return RulesAsync(rules => rules.UpdateShippingRuleAsync(rule));
    }

    /// <summary>
    /// Asks the checkout endpoint for the options of the example customer and maps each option name
    /// to its rate, where ToDictionary throws if two options share a name; items are
    /// comma-separated, as in 1:1,2:1, and a third field, as in 3:1:2, carries the same 2 the Blue
    /// attribute XML below is built from.
    /// </summary>
    private async Task<Dictionary<string, decimal>> ShippingOptionsAsync(string items = "1:1") =>
        (await App.GetJsonAsync($"/checkout/shipping-options?customerId={ExampleApp.CustomerId}&items={items}")).GetProperty("shippingOptions")
            .EnumerateArray().ToDictionary(o => o.GetProperty("name").GetString(), o => o.GetProperty("rate").GetDecimal());

    /// <summary>
    /// A cart without a Ground option throws KeyNotFoundException here instead of failing the
    /// comparison.
    /// </summary>
    private async Task AppliesAsync(bool applies, string items = "1:1") => Assert.Equal(applies, (await ShippingOptionsAsync(items))["Ground"] == 1);

    /// <summary>
    /// Loads the example customer in a scope and hands it to task together with that scope's
    /// services, so the task can save through them.
    /// </summary>
    private Task WithCustomerAsync(Func<IServiceProvider, Customer, Task> task) => App.RunAsync(async services =>
        await task(services, await services.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(ExampleApp.CustomerId)));

    /// <summary>
    /// The default storeId of 0 is used for coupon codes; checkout attributes and the selected
    /// shipping option below are saved for store 1.
    /// </summary>
    private Task SetCustomerAttributeAsync(string key, object value, int storeId = 0) =>
        WithCustomerAsync((services, customer) => services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(customer, key, value, storeId));

    /// <summary>
    /// Adds one root group, with no parent, holding the given requirements.
    /// </summary>
    private Task<int> AddRequirementsAsync(ShippingRule rule, GroupInteractionType interaction, params (RequirementCategory Category, string Property, string Operator, string Value)[] requirements) =>
        AddGroupAsync(rule, null, interaction, requirements);

    private async Task<int> AddGroupAsync(ShippingRule rule, int? parentId, GroupInteractionType interaction, params (RequirementCategory Category, string Property, string Operator, string Value)[] requirements)
    {
        // A root group gets the DefaultRequirementGroup category and a nested one the category
        // Group; the group is inserted first so that its Id can serve as the ParentId of each
        // requirement.
        var group = new ShippingRuleRequirement { ShippingRuleId = rule.Id, IsGroup = true, InteractionType = interaction, ParentId = parentId,
            RequirementCategory = parentId == null ? nameof(RequirementCategory.DefaultRequirementGroup) : "Group" };
        await RulesAsync(async rules =>
        {
            await rules.InsertShippingRuleRequirementAsync(group);
            foreach (var (category, property, requirementOperator, value) in requirements)
                await rules.InsertShippingRuleRequirementAsync(new ShippingRuleRequirement { ShippingRuleId = rule.Id, ParentId = group.Id,
                    RequirementCategory = category.ToString(), RequirementProperty = property, RequirementOperator = requirementOperator, RequirementValue = value });
        });
        // The group's Id is read after the insert filled it, so a nested group can be attached to
        // it.
        return group.Id;
    }

    private Task ClearRequirementsAsync(ShippingRule rule) => RulesAsync(async rules =>
    {
        // Deletes in descending Id order, so requirements and nested groups, inserted after the
        // group that holds them, go before it.
        foreach (var requirement in (await rules.GetRequirementsByShippingRuleIdAsync(rule.Id)).OrderByDescending(r => r.Id))
            await rules.DeleteShippingRuleRequirementAsync(requirement);
    });

    private async Task RequirementAppliesAsync(ShippingRule rule, bool applies, RequirementCategory category, string property, string requirementOperator, string value, string items = "1:1")
    {
        // Replaces whatever requirements the rule has with one And group holding a single
        // requirement, so each call tests that requirement alone.
        await ClearRequirementsAsync(rule);
        await AddRequirementsAsync(rule, GroupInteractionType.And, (category, property, requirementOperator, value));
        await AppliesAsync(applies, items);
    }

    [Fact]
    public async Task ActiveRuleReplacesTheRateOfItsMethod()
    {
        // The rule reprices only Ground, its one included method, so Express keeps 25.
        await AddRuleAsync(rule => rule.Rate = 4);

        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 4, ["Express"] = 25 }, await ShippingOptionsAsync());
    }

    [Fact]
    public async Task CalculationTypesRepriceWithinTheMinimumAndMaximumRates()
    {
        var rule = await AddRuleAsync(rule => rule.IncludeShippingMethods = "Express");
        // Each row rewrites all five fields, so nothing carries over from the row before; from
        // Express at 25, Replace 7 gives 7, raised to 9 when that is the minimum; a 10 % Discount
        // gives 22.5 and a 10 % Surcharge 27.5; DontReplace keeps 25 even under a minimum of 30;
        // DiscountFixed 30 gives 25 − 30 = −5, lifted to the minimum 2; SurchargeFixed 30 gives
        // 55, capped at the maximum 40.
        foreach (var (type, rate, percent, minimum, maximum, expected) in new (CalculationType, decimal, decimal, decimal?, decimal?, decimal)[]
        {
            (CalculationType.Replace, 7, 0, null, null, 7),
            (CalculationType.Replace, 7, 0, 9, null, 9),
            (CalculationType.Discount, 0, 10, null, null, 22.5m),
            (CalculationType.Surcharge, 0, 10, null, null, 27.5m),
            (CalculationType.DontReplace, 0, 0, 30, null, 25),
            (CalculationType.DiscountFixed, 30, 0, 2, null, 2),
            (CalculationType.SurchargeFixed, 30, 0, null, 40, 40)
        })
        {
            await UpdateRuleAsync(rule, r => (r.CalculationType, r.Rate, r.Percent, r.MinimumRate, r.MaximumRate) = (type, rate, percent, minimum, maximum));
            Assert.Equal(expected, (await ShippingOptionsAsync())["Express"]);
        }
    }

    [Fact]
    public async Task ActionTypesContinueExitRemoveAndHide()
    {
        // Three rules run by priority: the first reprices Ground to 1, the second Express to 2 and
        // the third Express to 3.
        var first = await AddRuleAsync(rule => rule.Priority = 1);
        await AddRuleAsync(rule => (rule.Priority, rule.Rate, rule.IncludeShippingMethods) = (2, 2, "Express"));
        var third = await AddRuleAsync(rule => (rule.Priority, rule.Rate, rule.IncludeShippingMethods) = (3, 3, "Express"));
        // Each step changes only the first rule, on top of the changes before it, and checks the
        // whole option set.
        async Task ExpectAsync(Action<ShippingRule> change, Dictionary<string, decimal> expected)
        {
            await UpdateRuleAsync(first, change);
            Assert.Equal(expected, await ShippingOptionsAsync());
        }

        // Continue with NextStepId set to the third rule jumps over the second, so Express ends at
        // 3.
        await ExpectAsync(r => (r.ActionType, r.NextStepId) = (ActionType.Continue, third.Id), new() { ["Ground"] = 1, ["Express"] = 3 });
        // With no next step the second rule runs, and Express at 2 shows the third does not
        // reprice it afterwards.
        await ExpectAsync(r => r.NextStepId = 0, new() { ["Ground"] = 1, ["Express"] = 2 });
        // Exit stops after the first rule, leaving Express at its own 25.
        await ExpectAsync(r => r.ActionType = ActionType.Exit, new() { ["Ground"] = 1, ["Express"] = 25 });
        // ExitAndRemove stops after the first rule and drops Express, which that rule did not
        // reprice.
        await ExpectAsync(r => r.ActionType = ActionType.ExitAndRemove, new() { ["Ground"] = 1 });
        // HideIfValid hides Ground, the method of the rule that applies, and the run goes on, so
        // the second rule still sets Express to 2.
        await ExpectAsync(r => r.ActionType = ActionType.HideIfValid, new() { ["Express"] = 2 });
        // HideIfNotValid with a WeightFrom of 100, which the cart does not reach, hides Ground as
        // well.
        await ExpectAsync(r => (r.ActionType, r.WeightFrom) = (ActionType.HideIfNotValid, 100), new() { ["Express"] = 2 });
        // Once the weight limit is gone the rule is valid, so HideIfNotValid shows Ground,
        // repriced to 1.
        await ExpectAsync(r => r.WeightFrom = null, new() { ["Ground"] = 1, ["Express"] = 2 });
        // Moved to priority 4 and limited to Air, the first rule reprices nothing: Ground keeps 10
        // and both options remain.
        await ExpectAsync(r => (r.Priority, r.ActionType, r.IncludeShippingMethods) = (4, ActionType.ExitAndRemove, "Air"), new() { ["Ground"] = 10, ["Express"] = 2 });
    }

    [Fact]
    public async Task CarrierAndMethodFiltersAndCumulativeRates()
    {
        // With no method list the carrier filter alone decides, and the system name
        // Shipping.ExampleRates matches both options.
        var rule = await AddRuleAsync(rule => (rule.IncludeShippingMethods, rule.ShippingCarriers) = (null, "Shipping.ExampleRates"));
        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 1, ["Express"] = 1 }, await ShippingOptionsAsync());
        // A carrier the options do not come from leaves both at their base rates.
        await UpdateRuleAsync(rule, r => r.ShippingCarriers = "Pickup.ExamplePoints");
        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 10, ["Express"] = 25 }, await ShippingOptionsAsync());
        // Method lists are separated by line breaks; Air matches nothing here, so only Express is
        // repriced.
        await UpdateRuleAsync(rule, r => (r.ShippingCarriers, r.IncludeShippingMethods) = (null, "Air\nExpress"));
        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 10, ["Express"] = 1 }, await ShippingOptionsAsync());
        // ExceptShippingMethods reprices every method but the ones listed.
        await UpdateRuleAsync(rule, r => (r.IncludeShippingMethods, r.ExceptShippingMethods) = (null, "Express"));
        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 1, ["Express"] = 25 }, await ShippingOptionsAsync());

        // The first rule now adds a fixed 5 with CumulativeRates on, and a second rule at priority
        // 1 halves every rate: 10 + 5 = 15 halved gives 7.5, and 25 + 5 = 30 halved gives 15.
        await UpdateRuleAsync(rule, r => (r.ExceptShippingMethods, r.CalculationType, r.Rate, r.CumulativeRates) = (null, CalculationType.SurchargeFixed, 5, true));
        await AddRuleAsync(r => (r.Priority, r.IncludeShippingMethods, r.CalculationType, r.Percent) = (1, null, CalculationType.Discount, 50));
        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 7.5m, ["Express"] = 15 }, await ShippingOptionsAsync());
        // Without CumulativeRates only the surcharge shows, 15 and 30, so the halving rule no
        // longer changes these options.
        await UpdateRuleAsync(rule, r => r.CumulativeRates = false);
        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 15, ["Express"] = 30 }, await ShippingOptionsAsync());
    }

    [Fact]
    public async Task DatesTimesAndDaysOfTheRule()
    {
        // Turns a clock time of today, local to the test machine, into UTC, the form in which
        // StartTimeUtc and EndTimeUtc are stored.
        static DateTime LocalTimeInUtc(int hour, int minute) => TimeZoneInfo.ConvertTimeToUtc(DateTime.Today.AddHours(hour).AddMinutes(minute));
        // The current UTC day of the week as its number, Sunday being 0, which is how DaysOfWeek
        // lists days.
        var today = ((int)DateTime.UtcNow.DayOfWeek).ToString();
        // A start date tomorrow keeps the rule off.
        var rule = await AddRuleAsync(r => r.StartDateTimeUtc = DateTime.UtcNow.AddDays(1));
        await AppliesAsync(false);
        // A window that ended an hour ago keeps it off as well.
        await UpdateRuleAsync(rule, r => (r.StartDateTimeUtc, r.EndDateTimeUtc) = (DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddHours(-1)));
        await AppliesAsync(false);
        // A daily start time of 23:59 local leaves no time today for the rule.
        await UpdateRuleAsync(rule, r => (r.EndDateTimeUtc, r.StartTimeUtc) = (DateTime.UtcNow.AddDays(1), LocalTimeInUtc(23, 59)));
        await AppliesAsync(false);
        // A daily window that starts and ends at midnight is empty.
        await UpdateRuleAsync(rule, r => (r.StartTimeUtc, r.EndTimeUtc) = (LocalTimeInUtc(0, 0), LocalTimeInUtc(0, 0)));
        await AppliesAsync(false);
        // Every day but today, joined with commas, as in 0,1,2,4,5,6 when today is 3, still keeps
        // the rule off; listing only today turns it on.
        await UpdateRuleAsync(rule, r => (r.EndTimeUtc, r.DaysOfWeek) = (LocalTimeInUtc(23, 59), string.Join(",", Enumerable.Range(0, 7).Select(d => d.ToString()).Where(d => d != today))));
        await AppliesAsync(false);
        await UpdateRuleAsync(rule, r => r.DaysOfWeek = today);
        await AppliesAsync(true);
    }

    [Fact]
    public async Task StoresAndCustomerRolesOfTheRule()
    {
        // LimitedToStores and SubjectToAcl act through the store mapping and ACL records added
        // next.
        var rule = await AddRuleAsync(r => (r.LimitedToStores, r.SubjectToAcl) = (true, true));
        await App.RunAsync(async services =>
        {
            // With only store 99 mapped the rule stays off, and adding store 1 turns it on, so one
            // matching store among others is enough.
            await services.GetRequiredService<IStoreMappingService>().InsertStoreMappingAsync(rule, 99);
            await services.GetRequiredService<IAclService>().InsertAclRecordAsync(rule, 2);
        });
        await AppliesAsync(false);
        await App.RunAsync(services => services.GetRequiredService<IStoreMappingService>().InsertStoreMappingAsync(rule, 1));
        await AppliesAsync(true);
        // Swapping the role 2 record for one of role 1 turns the rule off again; the test expects
        // the example customer to match role 2 but not role 1.
        await App.RunAsync(async services =>
        {
            var aclService = services.GetRequiredService<IAclService>();
            await aclService.DeleteAclRecordAsync((await aclService.GetAclRecordsAsync(rule)).Single());
            await aclService.InsertAclRecordAsync(rule, 1);
        });
        await AppliesAsync(false);
    }

    [Fact]
    public async Task CouponCodesToApplyAndToSkip()
    {
        var rule = await AddRuleAsync();
        // An applying code keeps the rule off until the customer has entered it; the entered
        // shipfree matches SHIPFREE regardless of case.
        await RulesAsync(rules => rules.InsertShippingRuleCouponCodeAsync(new ShippingRuleCouponCode { ShippingRuleId = rule.Id, CouponCode = "SHIPFREE", Apply = true }));
        await AppliesAsync(false);
        await SetCustomerAttributeAsync(NopCustomerDefaults.DiscountCouponCodeAttribute, "shipfree");
        await AppliesAsync(true);
        // A second code with Apply at its default of false blocks the rule once the customer has
        // entered it, even next to SHIPFREE; entered codes are stored comma-separated.
        await RulesAsync(rules => rules.InsertShippingRuleCouponCodeAsync(new ShippingRuleCouponCode { ShippingRuleId = rule.Id, CouponCode = "NOSHIP" }));
        await SetCustomerAttributeAsync(NopCustomerDefaults.DiscountCouponCodeAttribute, "SHIPFREE,NOSHIP");
        await AppliesAsync(false);
    }

    [Fact]
    public async Task ProductsOfTheRuleWithAndWithoutAttributes()
    {
        var rule = await AddRuleAsync();
        var blue = await App.RunAsync(async services =>
        {
            // Product 3 is expected to have exactly one attribute mapping; AddProductAttribute
            // with null starts new attribute XML holding value 2, which the test calls blue.
            var mapping = (await services.GetRequiredService<IProductAttributeService>().GetProductAttributeMappingsByProductIdAsync(3)).Single();
            return services.GetRequiredService<IProductAttributeParser>().AddProductAttribute(null, mapping, "2");
        });
        await RulesAsync(async rules =>
        {
            // Product 1 is listed without attributes and product 3 only with that value.
            await rules.InsertShippingRuleProductAsync(new ShippingRuleProduct { ShippingRuleId = rule.Id, ProductId = 1 });
            await rules.InsertShippingRuleProductAsync(new ShippingRuleProduct { ShippingRuleId = rule.Id, ProductId = 3, AttributesXml = blue });
        });

        // A cart of product 1 applies, adding the unlisted product 2 does not, and product 3
        // applies only with attribute value 2, not with 1.
        await AppliesAsync(true, "1:1");
        await AppliesAsync(false, "1:1,2:1");
        await AppliesAsync(true, "3:1:2");
        await AppliesAsync(false, "3:1:1");
    }

    [Fact]
    public async Task WeightDimensionsAndGirthForTheCartAndForEachProduct()
    {
        // The cart weight must lie from 2 to 2.5: one unit of product 1 is too light, two fit and
        // three are too heavy.
        var rule = await AddRuleAsync(r => (r.WeightFrom, r.WeightTo) = (2, 2.5m));
        await AppliesAsync(false, "1:1");
        await AppliesAsync(true, "1:2");
        await AppliesAsync(false, "1:3");
        // Cart-level dimension limits refuse three units of product 1; DimensionForEachProduct
        // then checks each product on its own, which product 1 passes and product 2 fails.
        await UpdateRuleAsync(rule, r => (r.WeightFrom, r.WeightTo, r.HeightTo, r.LengthFrom, r.WidthTo) = (null, null, 5, 30, 20));
        await AppliesAsync(false, "1:3");
        await UpdateRuleAsync(rule, r => r.DimensionForEachProduct = true);
        await AppliesAsync(true, "1:3");
        await AppliesAsync(false, "1:1,2:1");
        // A girth limit of 80 passes for each product on its own but fails for the cart as a
        // whole.
        await UpdateRuleAsync(rule, r => (r.HeightTo, r.LengthFrom, r.WidthTo, r.GirthTo) = (null, null, null, 80));
        await AppliesAsync(true, "1:3");
        await UpdateRuleAsync(rule, r => r.DimensionForEachProduct = false);
        await AppliesAsync(false, "1:3");
    }

    [Fact]
    public async Task DiscountedOrderSubtotalAndDiscountsOfTheRule()
    {
        // OrderSubTotalTo 15 refuses the cart until a 50 % subtotal discount exists, so the
        // subtotal is compared after discounts.
        var rule = await AddRuleAsync(r => r.OrderSubTotalTo = 15);
        await AppliesAsync(false);
        await App.RunAsync(services => services.GetRequiredService<IRepository<Discount>>().InsertAsync(
            new Discount { Name = "Half the subtotal", DiscountType = DiscountType.AssignedToOrderSubTotal, UsePercentage = true, DiscountPercentage = 50 }));
        await AppliesAsync(true);
        await UpdateRuleAsync(rule, r => r.OrderSubTotalTo = null);
        // The OrderSubTotal requirement is expected to see the same discounted subtotal.
        await RequirementAppliesAsync(rule, true, RequirementCategory.OrderTotals, nameof(OrderTotalOperators.OrderSubTotal), "LessThan", "15");
        await ClearRequirementsAsync(rule);

        // With discount 1 required and the coupon code SAVE10 entered the rule applies; requiring
        // the unknown discount 99, or skipping discount 1, turns it off.
        await UpdateRuleAsync(rule, r => r.DiscountIdsApply = "1");
        await SetCustomerAttributeAsync(NopCustomerDefaults.DiscountCouponCodeAttribute, "SAVE10");
        await AppliesAsync(true);
        await UpdateRuleAsync(rule, r => r.DiscountIdsApply = "99");
        await AppliesAsync(false);
        await UpdateRuleAsync(rule, r => (r.DiscountIdsApply, r.DiscountIdsSkip) = (null, "1"));
        await AppliesAsync(false);
    }

    [Fact]
    public async Task AddressTotalsAndAttributeRequirements()
    {
        var rule = await AddRuleAsync();
        // Each call replaces the rule's requirements with one, so the expectations spell out the
        // example addresses: shipping to New York in the US with a ZIP above 10000, billing to a
        // country whose name contains germ and with no province.
        await RequirementAppliesAsync(rule, true, RequirementCategory.ShippingAddress, "City", "Equal", "New York");
        await RequirementAppliesAsync(rule, false, RequirementCategory.ShippingAddress, "City", "Equal", "Boston");
        // StartsWith matches regardless of case.
        await RequirementAppliesAsync(rule, true, RequirementCategory.ShippingAddress, "City", "StartsWith", "new");
        // OneOf takes comma-separated patterns that must match the whole value: York and Boston
        // fail for New York, while New Y.* matches.
        await RequirementAppliesAsync(rule, false, RequirementCategory.ShippingAddress, "City", "OneOf", "York, Boston");
        await RequirementAppliesAsync(rule, true, RequirementCategory.ShippingAddress, "City", "OneOf", "Bos.*, New Y.*");
        await RequirementAppliesAsync(rule, true, RequirementCategory.ShippingAddress, "Country", "Equal", "1");
        await RequirementAppliesAsync(rule, false, RequirementCategory.ShippingAddress, "TwoLetterIsoCode", "NotEqual", "US");
        await RequirementAppliesAsync(rule, true, RequirementCategory.ShippingAddress, "ZipCode", "GreaterThan", "10000");
        await RequirementAppliesAsync(rule, false, RequirementCategory.ShippingAddress, "ZipCode", "LessThanOrEqual", "10000");
        await RequirementAppliesAsync(rule, true, RequirementCategory.BillingAddress, "CountryName", "Contains", "germ");
        // The OrUndefined operator passes when the billing address has no province, where plain
        // GreaterThanOrEqual fails.
        await RequirementAppliesAsync(rule, true, RequirementCategory.BillingAddress, "Province", "GreaterThanOrEqualOrUndefined", "5");
        await RequirementAppliesAsync(rule, false, RequirementCategory.BillingAddress, "Province", "GreaterThanOrEqual", "5");
        await RequirementAppliesAsync(rule, true, RequirementCategory.OrderTotals, nameof(OrderTotalOperators.OrderSubTotal), "GreaterThan", "15");
        await RequirementAppliesAsync(rule, false, RequirementCategory.OrderTotals, nameof(OrderTotalOperators.OrderTotal), "LessThan", "15");
        await RequirementAppliesAsync(rule, true, RequirementCategory.OrderTotals, nameof(OrderTotalOperators.NumberOfOrders), "Equal", "0");
        // PreserveExecutionContext runs the server side under the test's execution context, so the
        // de-DE culture set here reaches the request; 15.5 must still read as fifteen and a half
        // rather than 155 under German number rules, and the old culture is restored afterwards.
        var culture = CultureInfo.CurrentCulture;
        App.Server.PreserveExecutionContext = true;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        await RequirementAppliesAsync(rule, true, RequirementCategory.OrderTotals, nameof(OrderTotalOperators.OrderSubTotal), "GreaterThan", "15.5");
        CultureInfo.CurrentCulture = culture;

        // Checkout attributes are stored as XML for store 1; the requirement names attribute 1 and
        // compares the text of its chosen value, Yes.
        await SetCustomerAttributeAsync(NopCustomerDefaults.CheckoutAttributes, "<Attributes><Attribute ID=\"1\"><Value>1</Value></Attribute></Attributes>", 1);
        await RequirementAppliesAsync(rule, true, RequirementCategory.CheckoutAttributes, "1", "Equal", "Yes");
        await RequirementAppliesAsync(rule, false, RequirementCategory.CheckoutAttributes, "1", "Equal", "No");
        // Custom customer attributes are written straight onto the customer record through the
        // repository.
        await WithCustomerAsync((services, customer) =>
        {
            customer.CustomCustomerAttributesXML = "<Attributes><Attribute ID=\"1\"><Value>2</Value></Attribute></Attributes>";
            return services.GetRequiredService<IRepository<Customer>>().UpdateAsync(customer);
        });
        await RequirementAppliesAsync(rule, true, RequirementCategory.CustomerAttributes, "1", "Equal", "Private");
        // Product 1 is expected to carry specification option 1, and product 2 not.
        await RequirementAppliesAsync(rule, true, RequirementCategory.SpecificationAttributes, "1", "Equal", "1");
        await RequirementAppliesAsync(rule, false, RequirementCategory.SpecificationAttributes, "1", "Equal", "1", "2:1");
        // The selected shipping option is saved for store 1, and the ShippingMethods requirements
        // compare its name and its provider's system name.
        await SetCustomerAttributeAsync(NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption { Name = "Ground", ShippingRateComputationMethodSystemName = "Shipping.ExampleRates" }, 1);
        await RequirementAppliesAsync(rule, true, RequirementCategory.ShippingMethods, nameof(ShipmentMethodOperators.ShippingName), "Equal", "Ground");
        await RequirementAppliesAsync(rule, false, RequirementCategory.ShippingMethods, nameof(ShipmentMethodOperators.ShippingProvider), "NotEqual", "Shipping.ExampleRates");
    }

    [Fact]
    public async Task ProductRequirementsChildCategoriesAndGroups()
    {
        var rule = await AddRuleAsync();
        // Product requirements pass when any cart item matches: category 1 fits product 1 but not
        // product 2, and manufacturer 1 passes for a cart of products 2 and 1.
        await RequirementAppliesAsync(rule, true, RequirementCategory.Product, "Category", "Equal", "1");
        await RequirementAppliesAsync(rule, false, RequirementCategory.Product, "Category", "Equal", "1", "2:1");
        await RequirementAppliesAsync(rule, true, RequirementCategory.Product, "Manufacturer", "Equal", "1", "2:1,1:1");
        await RequirementAppliesAsync(rule, false, RequirementCategory.Product, "Vendor", "Equal", "1", "2:1");
        await RequirementAppliesAsync(rule, true, RequirementCategory.Product, "Warehouse", "Equal", "1");
        // ForAllCart turns the same manufacturer requirement into one that every item must meet,
        // so product 2 in the cart refuses the rule.
        await RulesAsync(async rules =>
        {
            var requirement = (await rules.GetRequirementsByShippingRuleIdAsync(rule.Id)).Single(r => !r.IsGroup);
            (requirement.RequirementProperty, requirement.ForAllCart) = ("Manufacturer", true);
            await rules.UpdateShippingRuleRequirementAsync(requirement);
        });
        await AppliesAsync(false, "2:1,1:1");

        await ClearRequirementsAsync(rule);
        var city = (RequirementCategory.ShippingAddress, "City", "Equal", "New York");
        var boston = (RequirementCategory.ShippingAddress, "City", "Equal", "Boston");
        // A root And group needs New York and Boston at once and fails; as an Or group either one
        // is enough.
        await AddRequirementsAsync(rule, GroupInteractionType.And, city, boston);
        await AppliesAsync(false);
        await ClearRequirementsAsync(rule);
        await AddRequirementsAsync(rule, GroupInteractionType.Or, city, boston);
        await AppliesAsync(true);
        await ClearRequirementsAsync(rule);
        // A root Or group holding the failing Boston requirement and a nested And group that also
        // needs Boston fails, since neither branch passes.
        var root = await AddRequirementsAsync(rule, GroupInteractionType.Or, boston);
        await AddGroupAsync(rule, root, GroupInteractionType.And, city, boston);
        await AppliesAsync(false);
    }

    [Fact]
    public async Task PickupPointsFollowTheRules()
    {
        // Both rules target the pickup carrier; the first sets Downtown store to 0, and the
        // expected points show Harbour removed by the second, which runs with ExitAndRemove.
        var rule = await AddRuleAsync(r => (r.ShippingCarriers, r.IncludeShippingMethods, r.Rate) = ("Pickup.ExamplePoints", "Downtown store", 0));
        await AddRuleAsync(r => (r.Priority, r.ActionType, r.ShippingCarriers, r.IncludeShippingMethods) = (1, ActionType.ExitAndRemove, "Pickup.ExamplePoints", "Harbour"));
        async Task<Dictionary<string, decimal>> PickupPointsAsync() =>
            (await App.GetJsonAsync($"/checkout/pickup-points?customerId={ExampleApp.CustomerId}&items=1:1")).GetProperty("pickupPoints")
                .EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString(), p => p.GetProperty("pickupFee").GetDecimal());

        Assert.Equal(new Dictionary<string, decimal> { ["Downtown store"] = 0, ["Airport locker"] = 1.5m }, await PickupPointsAsync());
        // Hiding Airport locker through a valid rule leaves only Downtown store, now at its own
        // fee of 3, since the first rule no longer reprices it.
        await UpdateRuleAsync(rule, r => (r.ActionType, r.IncludeShippingMethods) = (ActionType.HideIfValid, "Airport locker"));
        Assert.Equal(new Dictionary<string, decimal> { ["Downtown store"] = 3 }, await PickupPointsAsync());
        // A WeightFrom of 100 makes the rule invalid, so nothing is hidden and both points remain.
        await UpdateRuleAsync(rule, r => r.WeightFrom = 100);
        Assert.Equal(2, (await PickupPointsAsync()).Count);
    }

    [Fact]
    public async Task ChangedRulesCodesProductsAndRequirementsTakeEffectAtTheNextCheckout()
    {
        // Each change below goes through the services and is checked at once, so the checkout must
        // see changed rules, codes, products and requirements at the next request.
        var ground = await AddRuleAsync(r => r.Priority = 1);
        await AddRuleAsync(r => (r.Priority, r.Rate, r.IncludeShippingMethods) = (2, 2, "Express"));
        var expected = new Dictionary<string, decimal> { ["Ground"] = 3, ["Express"] = 2 };
        var groundNotApplied = new Dictionary<string, decimal> { ["Ground"] = 10, ["Express"] = 2 };
        Assert.Equal(new Dictionary<string, decimal> { ["Ground"] = 1, ["Express"] = 2 }, await ShippingOptionsAsync());

        await UpdateRuleAsync(ground, r => r.Rate = 3);
        Assert.Equal(expected, await ShippingOptionsAsync());

        // An applying code the customer has not entered turns the Ground rule off until the code
        // is deleted.
        var code = new ShippingRuleCouponCode { ShippingRuleId = ground.Id, CouponCode = "CODE", Apply = true };
        await RulesAsync(rules => rules.InsertShippingRuleCouponCodeAsync(code));
        Assert.Equal(groundNotApplied, await ShippingOptionsAsync());
        await RulesAsync(rules => rules.DeleteShippingRuleCouponCodeAsync(code));
        Assert.Equal(expected, await ShippingOptionsAsync());

        // Listing only product 2 turns the rule off for a cart of product 1.
        var product = new ShippingRuleProduct { ShippingRuleId = ground.Id, ProductId = 2 };
        await RulesAsync(rules => rules.InsertShippingRuleProductAsync(product));
        Assert.Equal(groundNotApplied, await ShippingOptionsAsync());
        await RulesAsync(rules => rules.DeleteShippingRuleProductAsync(product));
        Assert.Equal(expected, await ShippingOptionsAsync());

        await AddRequirementsAsync(ground, GroupInteractionType.And, (RequirementCategory.ShippingAddress, "City", "Equal", "Boston"));
        Assert.Equal(groundNotApplied, await ShippingOptionsAsync());
        await ClearRequirementsAsync(ground);
        Assert.Equal(expected, await ShippingOptionsAsync());
    }

    [Fact]
    public async Task DisabledPluginOrRefusedLicenceKeyTurnsTheRulesOff()
    {
        await AddRuleAsync();
        await AppliesAsync(true);
        // Turning Enabled off stops the rules; with it back on, the key ANY-KEY is expected to
        // turn them off as well.
        await SetSettingAsync("ShippingRulesSettings.Enabled", false);
        await AppliesAsync(false);
        await SetSettingAsync("ShippingRulesSettings.Enabled", true);
        await SetSettingAsync("ShippingRulesSettings.SerialNumber", "ANY-KEY");
        await AppliesAsync(false);
    }

    [Fact]
    public async Task DebugLinesAreLoggedOnlyWhenTheSettingsAskForThem()
    {
        // A WeightFrom of 100 keeps the rule from applying, which is what the expected debug line
        // reports.
        await AddRuleAsync(r => r.WeightFrom = 100);
        Task<List<Log>> LogsAsync() => App.RunAsync(async services => await services.GetRequiredService<IRepository<Log>>().Table.ToListAsync());

        await AppliesAsync(false);
        Assert.Empty(await LogsAsync());
        // No log entry is expected until showDebugInfo is set; after that a line about WeightFrom
        // must appear.
        await SetSettingAsync("ShippingRulesSettings.showDebugInfo", true);
        await AppliesAsync(false);
        Assert.Contains(await LogsAsync(), log => log.ShortMessage.Contains("is less than the WeightFrom"));
    }
}
