namespace MelveVo.Plugin.Shipping.ShippingRules;

/// <summary>
/// Represents the state of the plug-in's licence
/// </summary>
public enum LicenseStatus
{
    /// <summary>No licence key is set: at most 5 shipping rules can be added</summary>
    Unlicensed,
    Registered,
    Expired,
    TrialExpired
}
