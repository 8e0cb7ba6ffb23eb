/*
 * Lists the kinds of requirement a shipping rule can hold, with None as the zero value.
 */
namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents a requirement category
/// </summary>
public enum RequirementCategory
{
    None,
    DefaultRequirementGroup,
    ShippingAddress,
    BillingAddress,
    OrderTotals,
    CheckoutAttributes,
    SpecificationAttributes,
    ShippingMethods,
    CustomerAttributes,
    Product
}
