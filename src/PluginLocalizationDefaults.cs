/*
 * Keys of the log templates for rules that fail a dimension check, each paired in
 * InstallLocaleResources with its English text.
 */
namespace MelveVo.Plugin.Shipping.ShippingRules;

/// <summary>
/// Represents the resource keys of the plug-in's log lines
/// </summary>
public static class PluginLocalizationDefaults
{
    /// <summary>
    /// Each key whose name ends in Match ends in From and its text reports a value below the lower
    /// bound; each DoesntMatch key ends in To and reports one above the upper bound.
    /// </summary>
    public const string LogRuleDoNotMatchWidthMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.WidthFrom";
    public const string LogRuleDoNotMatchWidthDoesntMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.WidthTo";
    public const string LogRuleDoNotMatchLengthMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.LengthFrom";
    public const string LogRuleDoNotMatchLengthDoesntMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.LengthTo";
    public const string LogRuleDoNotMatchHeightMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.HeightFrom";
    public const string LogRuleDoNotMatchHeightDoesntMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.HeightTo";
    public const string LogRuleDoNotMatchGirthMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.GirthFrom";
    public const string LogRuleDoNotMatchGirthDoesntMatch = "Plugins.MelveVo.ShippingRules.Log.RuleDoNotMatch.GirthTo";
}
