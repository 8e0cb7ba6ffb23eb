using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services;

/// <summary>
/// Represents the shipping service that applies the shipping rules
/// </summary>
public interface IAdvancedShippingService
{
    Task<bool> IsShippingRuleValidAsync(ShippingRule shippingRule, IList<ShoppingCartItem> cart, Customer customer, Address shippingAddress, int storeId);
}
