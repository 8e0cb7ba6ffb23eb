/*
 * Holds the values for the plugin's settings form (on/off and debug flags, store URL, serial
 * number and license state), with field labels looked up from localized resource keys.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a plugin settings model
/// </summary>
public record ShippingRulesSettingsModel : BaseNopModel, ISettingsModel
{
    #region Properties

    /// <summary>
    /// Store scope the settings apply to, exposed because ISettingsModel expects it.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRulesSettings.Enabled")]
    public bool Enabled { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRulesSettings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRulesSettings.StoreUrl")]
    public string StoreUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRulesSettings.SerialNumber")]
    public string SerialNumber { get; set; }

    // License Status Properties
    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Kept as text, not a date type, so any parsing happens outside this model.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    #endregion
}
