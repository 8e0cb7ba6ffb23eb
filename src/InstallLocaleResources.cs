/*
 * Holds the plug-in's locale strings as one key-to-text table and pushes it into the host's
 * localization service. Install and update both hand the whole table to
 * AddOrUpdateLocaleResourceAsync, and uninstall deletes the same keys. Each call resolves
 * ILocalizationService from EngineContext.Current at that moment, so the engine must be running
 * when it is called. The table mixes admin labels, activity log texts and log templates, and the
 * template keys come from PluginLocalizationDefaults.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Shipping.ShippingRules;

/// <summary>
/// Installs, updates and removes the plug-in's locale strings
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Texts with {0}, {1} and so on are format templates, and callers must pass arguments in that
    /// order. The width, length and height templates take id, value and limit. The girth templates
    /// take rule name, id, girth and limit, so formatting the girth upper-limit text with Heavy, 7,
    /// 310 and 300 gives "The rule Heavy (id=7) does not match: the girth 310 is greater than 300."
    /// The entries use index initializers, which assign through the indexer, so a repeated key
    /// keeps only its last text.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        ["ActivityLog.AddNewShippingRule"] = "Added a new shipping rule (ID = {0})",
        ["ActivityLog.EditShippingRule"] = "Edited a shipping rule (ID = {0})",
        ["ActivityLog.DeleteShippingRule"] = "Deleted a shipping rule (ID = {0})",
        ["Admin.Configuration.Shipping.ShippingRules.Added"] = "The new shipping rule has been added successfully.",
        ["Admin.Configuration.Shipping.ShippingRules.Updated"] = "The shipping rule has been updated successfully.",
        ["Admin.Configuration.Shipping.ShippingRules.Deleted"] = "The shipping rule has been deleted successfully.",
        ["Admin.Configuration.Shipping.ShippingRules.LimitReached"] = "Without a licence key at most 5 shipping rules can be added.",
        ["Admin.MelveVo.ShippingRules.CouponCode.Fields.Apply"] = "Apply",
        ["Admin.MelveVo.ShippingRules.CouponCode.Fields.CouponCode"] = "Coupon code",
        ["Admin.MelveVo.ShippingRules.Requirements.ForAllCart"] = "For all cart items",
        ["Admin.MelveVo.ShippingRules.Requirements.GroupName"] = "Group name",
        ["Admin.MelveVo.ShippingRules.Requirements.Operator"] = "Operator",
        ["Admin.MelveVo.ShippingRules.Requirements.Property"] = "Property",
        ["Admin.MelveVo.ShippingRules.Requirements.RequirementGroup"] = "Requirement group",
        ["Admin.MelveVo.ShippingRules.Requirements.ShippingRequirementType"] = "Requirement type",
        ["Admin.MelveVo.ShippingRules.Requirements.Value"] = "Value",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.AclCustomerRoles"] = "Customer roles",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.ActionType"] = "Action",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.AdminComment"] = "Admin comment",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableDaysOfWeek"] = "Days of week",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableDiscountsApply"] = "Only with the discounts",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableDiscountsSkip"] = "Not with the discounts",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableShippingCarriers"] = "Shipping carriers",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.CalculationType"] = "Calculation",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.CumulativeRates"] = "Cumulative rates",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.DimensionForEachProduct"] = "Dimensions for each product",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.EndDateTime"] = "End date",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.EndTime"] = "End time",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.ExceptShippingMethods"] = "Except shipping methods (one per line)",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.GirthFrom"] = "Girth from",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.GirthTo"] = "Girth to",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.HeightFrom"] = "Height from",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.HeightTo"] = "Height to",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.IncludeShippingMethods"] = "Include shipping methods (one per line)",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.IsActive"] = "Active",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.LengthFrom"] = "Length from",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.LengthTo"] = "Length to",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.LimitedToStores"] = "Stores",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.MaximumRate"] = "Maximum rate",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.MinimumRate"] = "Minimum rate",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.Name"] = "Name",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.NextStep"] = "Next step",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.OrderSubTotalFrom"] = "Order subtotal from",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.OrderSubTotalTo"] = "Order subtotal to",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.Percent"] = "Percent",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.Priority"] = "Priority",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.Rate"] = "Rate",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.StartDateTime"] = "Start date",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.StartTime"] = "Start time",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.WeightFrom"] = "Weight from",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.WeightTo"] = "Weight to",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.WidthFrom"] = "Width from",
        ["Admin.MelveVo.ShippingRules.ShippingRule.Fields.WidthTo"] = "Width to",
        ["Admin.MelveVo.ShippingRules.ShippingRulesSettings.Enabled"] = "Enabled",
        ["Admin.MelveVo.ShippingRules.ShippingRulesSettings.Saved"] = "The settings have been saved.",
        ["Admin.MelveVo.ShippingRules.ShippingRulesSettings.SerialNumber"] = "Licence key",
        ["Admin.MelveVo.ShippingRules.ShippingRulesSettings.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.ShippingRules.ShippingRulesSettings.showDebugInfo"] = "Write debug information to the log",
        ["MelveVo.Plugin.Shipping.ShippingRules.Admin.List.New"] = "Please provide a name for the shipping rule.",
        ["Plugins.Custom.Sample.Menu"] = "Shipping rules",
        ["Plugins.MelveVo.ShippingRules.Domain.NextStep.None"] = "None",
        ["Plugins.MelveVo.ShippingRules.Fields.CustomerRoles"] = "Customer roles:",
        ["Plugins.MelveVo.ShippingRules.Fields.EndDateTimeUtc"] = "Ends:",
        ["Plugins.MelveVo.ShippingRules.Fields.Except"] = "Except:",
        ["Plugins.MelveVo.ShippingRules.Fields.Include"] = "Include:",
        ["Plugins.MelveVo.ShippingRules.Fields.LimitedToStores"] = "Stores:",
        ["Plugins.MelveVo.ShippingRules.Fields.MoreRequirements"] = "More requirements",
        ["Plugins.MelveVo.ShippingRules.Fields.Percentage"] = "Percentage",
        ["Plugins.MelveVo.ShippingRules.Fields.Rate"] = "Rate",
        ["Plugins.MelveVo.ShippingRules.Fields.ShippingCarriers.All"] = "All",
        ["Plugins.MelveVo.ShippingRules.Fields.StartDateTimeUtc"] = "Starts:",
        ["Plugins.MelveVo.ShippingRules.Fields.Stores.All"] = "All",
        ["Plugins.MelveVo.ShippingRules.Requirements.SelectRequirement"] = "Select a requirement",
        [PluginLocalizationDefaults.LogRuleDoNotMatchWidthMatch] = "The rule (id={0}) does not match: the width {1} is less than {2}.",
        [PluginLocalizationDefaults.LogRuleDoNotMatchWidthDoesntMatch] = "The rule (id={0}) does not match: the width {1} is greater than {2}.",
        [PluginLocalizationDefaults.LogRuleDoNotMatchLengthMatch] = "The rule (id={0}) does not match: the length {1} is less than {2}.",
        [PluginLocalizationDefaults.LogRuleDoNotMatchLengthDoesntMatch] = "The rule (id={0}) does not match: the length {1} is greater than {2}.",
        [PluginLocalizationDefaults.LogRuleDoNotMatchHeightMatch] = "The rule (id={0}) does not match: the height {1} is less than {2}.",
        [PluginLocalizationDefaults.LogRuleDoNotMatchHeightDoesntMatch] = "The rule (id={0}) does not match: the height {1} is greater than {2}.",
        [PluginLocalizationDefaults.LogRuleDoNotMatchGirthMatch] = "The rule {0} (id={1}) does not match: the girth {2} is less than {3}.",
        [PluginLocalizationDefaults.LogRuleDoNotMatchGirthDoesntMatch] = "The rule {0} (id={1}) does not match: the girth {2} is greater than {3}.",
        ["ShippingRules.Common.CouponCode.Menu"] = "Coupon codes",
        ["ZENDATRA.Plugin.Shipping.ShippingRule"] = "Add a shipping rule"
    };

    /// <summary>
    /// Installing is the same call as updating: every key in the table is added or updated, so
    /// running it on an already installed plug-in refreshes the texts rather than failing.
    /// </summary>
    public static Task InstallAsync() => UpdateAsync();

    /// <summary>
    /// Being static, the class has no injected services, so the localization service is resolved
    /// from the engine on each call and the whole dictionary is passed in one call.
    /// </summary>
    public static async Task UpdateAsync() =>
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);

    /// <summary>
    /// Removal goes only by the keys in the current table, so any text whose key is no longer
    /// listed here is left in place.
    /// </summary>
    public static async Task UnInstallAsync(string name) =>
        await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(_resources.Keys.ToList());
}
