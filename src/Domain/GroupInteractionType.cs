namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents how the requirements of a group are combined
/// </summary>
public enum GroupInteractionType
{
    And,
    Or
}
