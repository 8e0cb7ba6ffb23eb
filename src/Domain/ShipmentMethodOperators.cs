namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents the selected shipping option properties a requirement can test
/// </summary>
public enum ShipmentMethodOperators
{
    ShippingProvider,
    ShippingName
}
