namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents the product properties a requirement can test
/// </summary>
public enum ProductOperators
{
    Category,
    Manufacturer,
    Vendor,
    Warehouse
}
