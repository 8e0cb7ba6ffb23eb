namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents the order totals a requirement can test
/// </summary>
public enum OrderTotalOperators
{
    OrderSubTotal,
    OrderTotal,
    AllOrderTotal,
    NumberOfOrders
}
