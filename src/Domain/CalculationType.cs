namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents how a shipping rule changes a rate
/// </summary>
public enum CalculationType
{
    Replace,
    Discount,
    Surcharge,
    DontReplace,
    DiscountFixed,
    SurchargeFixed
}
