/*
 * Evaluates a tree of cached shipping requirements against the current cart, customer, shipping
 * address and store, and returns whether the given list passes under its interaction type. Each
 * leaf's category string chooses which value is read: an address field, an order total or count, a
 * checkout or customer attribute value, a product specification option, the selected shipping
 * option, or a product's category, manufacturer, vendor or warehouse. That value is then handed to
 * TestString, TestDecimals, TestIntegers or IsChildAsync together with the requirement's operator
 * and value. Group requirements recurse with their own interaction type, and the caller combines
 * results by short-circuiting: And stops at the first false and Or stops at the first true. When
 * showDebugInfo is set, a description of each requirement and its outcome is built up and passed
 * to LogIfEnabledAsync.
 */
using System.Text;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Core;
using Nop.Core.Domain.Attributes;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Core.Domain.Directory;
using Enum = System.Enum;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services
{
    /// <summary>
    /// Advanced shipping service
    /// </summary>
    public partial class AdvancedShippingService : ShippingService
    {
        /// <summary>
        /// Check whether shipping requirement have been met
        /// </summary>
        /// <param name="requirements">Shipping requirements</param>
        /// <param name="groupInteractionType">Child requirements interaction type</param>
        /// <param name="cart">Shopping cart</param>
        /// <param name="customer">Customer</param>
        /// <param name="shippingAddress">Shipping address</param>
        /// <param name="storeId">Store Id</param>
        /// <returns>True when the shipping requirements are met</returns>
        private async Task<bool> IsRequirementMet(IEnumerable<RequirementForCaching> requirements,
            GroupInteractionType groupInteractionType, IList<ShoppingCartItem> cart, Customer customer,
            Address? shippingAddress, int storeId)
        {
            // Holds the outcome of the requirement evaluated last, which is what the method
            // returns, so an empty requirement list yields false.
            var result = false;
            // Collects the debug lines for one requirement at a time. It is flushed to the log and
            // cleared at the end of each iteration.
            var debugSb = new StringBuilder();
            // The value read from the address, cart, order history or attributes for the current
            // requirement. It feeds only the "Passed" debug line and takes no part in the result.
            string? queryValue = "";

            // Alias accepted as an address property name, compared without regard to case and
            // mapped to the two-letter ISO code property below.
            const string currentCountryTwoLetterIsoCode = "CurrentCountry";

            foreach (var requirement in requirements)
            {
                // Debug output for a requirement is written before it is evaluated, and its
                // outcome is appended after the switch.
                if (showDebugInfo)
                {
                    if (requirement.IsGroup)
                    {
                        // For a group, this header stays in the builder while the recursive call
                        // logs its children with its own builder. In the log, the group's header
                        // and its Passed line therefore appear after its children.
                        debugSb.AppendLine($"- Requirement: (Id: {requirement.Id}, ExternalId: {requirement.ExternalId }, Category: {requirement.RequirementCategory})");
                    }
                    else
                    {
                        debugSb.AppendLine($"- Requirement: (Id: {requirement.Id}, ExternalId: {requirement.ExternalId }, Category: {requirement.RequirementCategory}, Property: {requirement.RequirementProperty}, Operator: {requirement.RequirementOperator }, Value: {requirement.RequirementValue }, ForAllCart: {requirement.ForAllCart })");
                    }
                }
                
                // Reset for every requirement, so a lookup that finds nothing in any category
                // leaves false rather than the previous requirement's outcome.
                result = false;
                // Groups keep DefaultRequirementGroup. No case of the switch below handles it, so
                // a group's recursive result passes through unchanged.
                var requirementCategory = RequirementCategory.DefaultRequirementGroup;
                if (requirement.IsGroup)
                {
                    // A group stored without an interaction type combines its children with And.
                    var interactionType = requirement.InteractionType ?? GroupInteractionType.And;

                    // Children are evaluated with the same cart, customer, address and store. The
                    // depth of recursion follows the depth of the requirement tree.
                    result = await IsRequirementMet(requirement.ChildRequirements, interactionType, cart, customer, shippingAddress, storeId);
                }
                else
                {
                    try
                    {
                        // Enum.Parse is case-sensitive and throws on a null, empty or unknown
                        // name, so any of these lands in the catch below. A numeric string parses
                        // even when it matches no defined member, and then no case of the switch
                        // applies.
                        requirementCategory = Enum.Parse<RequirementCategory>(requirement.RequirementCategory);
                    }
                    catch (Exception ex)
                    {
                        if (showDebugInfo)
                        {
                            // The parse failure is logged only when debug output is on; otherwise
                            // it passes silently.
                            await LogIfEnabledAsync(string.Format("- Requirement: (ExternalId: {0}, Id: {1}) has an unknown category '{2}': {3}",
                                requirement.ExternalId, requirement.Id, requirement.RequirementCategory, ex.Message));
                        }

                        // With the default category no case matches, so an unparsable category
                        // makes the requirement evaluate to false.
                        requirementCategory = RequirementCategory.DefaultRequirementGroup;
                    }
                }
                
                switch (requirementCategory)
                {
                    case RequirementCategory.BillingAddress:
                    case RequirementCategory.ShippingAddress:
                    {
                        // The shipping address comes in as a parameter, while the billing address
                        // is fetched from the customer each time such a requirement is checked.
                        var address = shippingAddress;
                        if (requirementCategory == RequirementCategory.BillingAddress)
                        {
                            address = await _customerService.GetCustomerBillingAddressAsync(customer);
                        }

                        var property = requirement.RequirementProperty;

                        // For example, "currentcountry" or "CURRENTCOUNTRY" both become
                        // "TwoLetterIsoCode" before the enum parse below.
                        if (string.Equals(property, currentCountryTwoLetterIsoCode, StringComparison.OrdinalIgnoreCase))
                        {
                            property = ShippingAddressOperators.TwoLetterIsoCode.ToString();
                        }

                        // With no address, or a property name that is not a
                        // ShippingAddressOperators member (matched case-sensitively), the
                        // requirement stays false and no value is read.
                        if (address == null 
                            || !Enum.TryParse(property, out ShippingAddressOperators propertyType))
                        {
                            break;
                        }
                        
                        // Null marks "no value found", for example when the country or state
                        // lookup returns null. In that case no test runs and the result stays
                        // false.
                        queryValue = null;

                        switch (propertyType)
                        {
                            case ShippingAddressOperators.Address1:
                            {
                                queryValue = address.Address1;
                                break;
                            }
                            case ShippingAddressOperators.City:
                            {
                                queryValue = address.City;
                                break;
                            }
                            case ShippingAddressOperators.ZipCode:
                            {
                                queryValue = address.ZipPostalCode;
                                break;
                            }
                            case ShippingAddressOperators.TwoLetterIsoCode:
                            {
                                // Each country-based case runs its own lookup from the address, so
                                // only one lookup happens per requirement.
                                var toAddressCountry = await _countryService.GetCountryByAddressAsync(address);
                                if (toAddressCountry != null)
                                {
                                    queryValue = toAddressCountry.TwoLetterIsoCode;
                                }

                                break;
                            }
                            case ShippingAddressOperators.ThreeLetterIsoCode:
                            {
                                var toAddressCountry = await _countryService.GetCountryByAddressAsync(address);
                                if (toAddressCountry != null)
                                {
                                    queryValue = toAddressCountry.ThreeLetterIsoCode;
                                }

                                break;
                            }
                            case ShippingAddressOperators.NumericIsoCode:
                            {
                                var toAddressCountry = await _countryService.GetCountryByAddressAsync(address);
                                if (toAddressCountry != null)
                                {
                                    // The numeric code is turned into text, so every address
                                    // property goes through the same TestString comparison.
                                    queryValue = toAddressCountry.NumericIsoCode.ToString();
                                }

                                break;
                            }
                            case ShippingAddressOperators.CountryName:
                            {
                                var toAddressCountry = await _countryService.GetCountryByAddressAsync(address);
                                if (toAddressCountry != null)
                                {
                                    queryValue = toAddressCountry.Name;
                                }

                                break;
                            }
                            case ShippingAddressOperators.ProvinceAbbreviation:
                            {
                                var toAddressStateProvince = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
                                if (toAddressStateProvince != null)
                                {
                                    queryValue = toAddressStateProvince.Abbreviation;
                                }

                                break;
                            }
                            case ShippingAddressOperators.ProvinceName:
                            {
                                var toAddressStateProvince = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
                                if (toAddressStateProvince != null)
                                {
                                    queryValue = toAddressStateProvince.Name;
                                }

                                break;
                            }
                            case ShippingAddressOperators.Country:
                            {
                                // Country and Province compare the stored ids as text rather than
                                // codes or names, so the requirement value must hold the id
                                // written as digits.
                                queryValue = address.CountryId.ToString();
                                break;
                            }
                            case ShippingAddressOperators.Province:
                            {
                                queryValue = address.StateProvinceId.ToString();
                                break;
                            }
                            default:
                            {
                                // Members of the enum without a case here leave queryValue null,
                                // and the requirement stays false.
                                break;
                            }
                        }

                        if (queryValue != null)
                        {
                            // Every address property is compared as a string with RequirementValue
                            // using the requirement's operator.
                            result = TestString(queryValue, requirement.RequirementValue, requirement.RequirementOperator);
                        }
                        
                        break;
                    }
                    case RequirementCategory.OrderTotals:
                    {
                        // A property that is not an OrderTotalOperators member leaves the result
                        // false and skips the lookup.
                        if (Enum.TryParse(requirement.RequirementProperty, out OrderTotalOperators orderTotalPropertyType))
                        {
                            decimal? total = null;

                            switch (orderTotalPropertyType)
                            {
                                case OrderTotalOperators.AllOrderTotal:
                                    // Sums OrderTotal over the customer's completed orders in this
                                    // store. A customer with no such orders sums to 0, which is
                                    // still tested.
                                    var orders = await _orderService.SearchOrdersAsync(storeId: storeId, customerId: customer.Id, osIds: new List<int> { (int)OrderStatus.Complete });
                                    total = orders.Sum(o => o.OrderTotal);
                                    break;
                                // The `when cart.Any()` guards mean that, with an empty cart,
                                // neither cart case matches. Total then stays null, the result
                                // stays false and queryValue becomes empty.
                                case OrderTotalOperators.OrderSubTotal when cart.Any():
                                {
                                    // The calculation service is resolved from the engine's
                                    // container each time this case runs.
                                    var orderTotalCalculationService = EngineContext.Current.Resolve<IOrderTotalCalculationService>();
                                    (_, _, _, var subTotalWithDiscount, _) = await orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, true);
                                    // Only the discounted subtotal element of the returned tuple
                                    // is used; the other elements are discarded.
                                    total = subTotalWithDiscount;
                                    break;
                                }
                                case OrderTotalOperators.OrderTotal when cart.Any():
                                {
                                    var orderTotalCalculationService = EngineContext.Current.Resolve<IOrderTotalCalculationService>();
                                    // Only the first, nullable element of the tuple is used. When
                                    // no total can be computed it is null, total stays null and
                                    // the requirement fails.
                                    var (orderTotal, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart, false, false);
                                    if (orderTotal.HasValue)
                                    {
                                        total = orderTotal.Value;
                                    }

                                    break;
                                }
                                case OrderTotalOperators.NumberOfOrders:
                                    var numberOfOrders = await _orderService.SearchOrdersAsync(storeId: storeId, customerId: customer.Id, osIds: new List<int> { (int)OrderStatus.Complete });
                                    // Uses the same completed-order search as AllOrderTotal but
                                    // counts the orders. The count goes through TestDecimals, so 3
                                    // orders are tested as 3.
                                    total = numberOfOrders.Count();
                                    break;
                            }

                            if (total.HasValue)
                            {
                                // A total that is present, including 0, is compared numerically
                                // with RequirementValue.
                                result = TestDecimals(total.Value, requirement.RequirementValue, requirement.RequirementOperator);
                            }

                            // Interpolating a null decimal? gives an empty string, so a missing
                            // total appears as an empty value in the debug line.
                            queryValue = $"{total}";
                        }
                            
                        break;
                    }
                    case RequirementCategory.CheckoutAttributes:
                    {
                        // operatorValue is both the starting result and a stop marker: scanning
                        // ends once a test gives the opposite value. With a seed of true every
                        // value must pass; with a seed of false the first passing value decides.
                        var operatorValue = IsNotEqualOperator(requirement.RequirementOperator);

                        result = operatorValue;
                        
                        // The customer's checkout attribute selections are read as an XML generic
                        // attribute scoped to this store.
                        var checkoutAttributesXml = await _genericAttributeService
                            .GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes,
                                storeId);

                        // Without XML or without a property, the result stays at the seed
                        // operatorValue rather than false.
                        if (!string.IsNullOrEmpty(checkoutAttributesXml) && !string.IsNullOrWhiteSpace(requirement.RequirementProperty))
                        {
                            var attrId = 0;
                            // The property is read as the checkout attribute id. A non-numeric
                            // property also leaves the seed in place.
                            if (int.TryParse(requirement.RequirementProperty, out attrId))
                            {
                                var checkoutAttributes = await _checkoutAttributeParser.ParseAttributesAsync(checkoutAttributesXml);
                                // Only the attribute with the matching id is considered. If the
                                // customer has not selected it, the seed is kept.
                                var checkoutAttribute = checkoutAttributes.FirstOrDefault(at => at.Id == attrId);

                                if (checkoutAttribute != null)
                                {
                                    // One attribute can carry several values, for example several
                                    // checked boxes, and each is tested in turn.
                                    var rValues = _checkoutAttributeParser.ParseValues(checkoutAttributesXml, checkoutAttribute.Id);
                                    for (var valCnt = 0; valCnt < rValues.Count; valCnt++)
                                    {
                                        string? value = rValues[valCnt];

                                        queryValue = value ?? "";

                                        // For predefined values, each stored value is the id of an
                                        // attribute value whose Name is tested. Values that are
                                        // not numeric, or ids with no stored value, are skipped
                                        // and leave the result as it was.
                                        if (checkoutAttribute.ShouldHaveValues)
                                        {
                                            //attributes with predefined values (dropdownlist, radiobutton list, checkboxes)
                                            if (int.TryParse(value, out var attrValueId))
                                            {
                                                var checkoutAttributeValue = await _checkoutAttributeService.GetAttributeValueByIdAsync(attrValueId);
                                                if (checkoutAttributeValue != null)
                                                {
                                                    result = TestString(checkoutAttributeValue.Name, requirement.RequirementValue,
                                                        requirement.RequirementOperator);
                                                    
                                                    // This break leaves the values loop. Example: with
                                                    // seed true and values A and B, A passes and
                                                    // scanning goes on, then B fails and the result ends
                                                    // as false.
                                                    if (result != operatorValue)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Free-text attributes have their raw value tested
                                            // directly.
                                            result = TestString(value, requirement.RequirementValue, requirement.RequirementOperator);
                                            
                                            if (result != operatorValue)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        
                        break;
                    }
                    case RequirementCategory.SpecificationAttributes:
                    {
                        var specificationAttributeId = 0;
                        // An empty cart or a non-numeric property leaves the result false.
                        if (cart.Any() && int.TryParse(requirement.RequirementProperty, out specificationAttributeId))
                        {
                            var operatorValue = IsNotEqualOperator(requirement.RequirementOperator);

                            // Seeded the same way as the attribute categories, with the same early
                            // stop used in both loops below.
                            result = operatorValue;
                        
                            foreach (var sci in cart)
                            {
                                // Cart items whose product cannot be loaded are skipped.
                                var prod = await _productService.GetProductByIdAsync(sci.ProductId);
                                if (prod == null)
                                {
                                    continue;
                                }

                                var productSpecificationAttributes = await _specificationAttributeService.GetProductSpecificationAttributesAsync(prod.Id);
                                if (!productSpecificationAttributes.Any()) continue;
                            
                                foreach (var psa in productSpecificationAttributes)
                                {
                                    var sao = await _specificationAttributeService.GetSpecificationAttributeOptionByIdAsync(psa.SpecificationAttributeOptionId);
                                    if (sao == null)
                                        continue;

                                    var sa = await _specificationAttributeService.GetSpecificationAttributeByIdAsync(sao.SpecificationAttributeId);
                                    // Only options belonging to the specification attribute named
                                    // by the property are tested; options of other attributes are
                                    // skipped.
                                    if (sa is null || sa.Id != specificationAttributeId) continue;
                                    
                                    queryValue = sao.Name ?? "";
                                    // The option's id, not its name, is compared as an integer
                                    // with RequirementValue. The name is recorded only for the
                                    // debug line.
                                    result = TestIntegers(sao.Id, requirement.RequirementValue, requirement.RequirementOperator);
                                    
                                    if (result != operatorValue)
                                    {
                                        break;
                                    }
                                }

                                // Carries the inner loop's early stop out to the cart loop, so the
                                // first product that decides the outcome ends the scan.
                                if (result != operatorValue)
                                {
                                    break;
                                }
                            }
                        }

                        break;
                    }
                    case RequirementCategory.ShippingMethods:
                    {
                        if (Enum.TryParse(requirement.RequirementProperty, out ShipmentMethodOperators shipmentMethodType))
                        {
                            // Reads the shipping option the customer has selected, stored as a
                            // generic attribute for this store. When none is stored, the
                            // requirement stays false.
                            var shippingOption = await _genericAttributeService
                                .GetAttributeAsync<ShippingOption>(customer,
                                    NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);

                            if (shippingOption != null)
                            {
                                string? property = null;
                                
                                // Members of the enum without a case here leave property null, so
                                // no test runs and the result stays false.
                                switch (shipmentMethodType)
                                {
                                    case ShipmentMethodOperators.ShippingProvider:
                                        property = shippingOption.ShippingRateComputationMethodSystemName;
                                        break;
                                    case ShipmentMethodOperators.ShippingName:
                                        property = shippingOption.Name;
                                        break;
                                }
                            
                                if(property != null) result = TestString(property, requirement.RequirementValue, requirement.RequirementOperator);

                                // An empty value is recorded when nothing was tested.
                                queryValue = property ?? "";
                            }
                        }

                        break;
                    }
                    case RequirementCategory.CustomerAttributes:
                    {
                        // Uses the same seed and stop rule as the checkout attribute category.
                        var operatorValue = IsNotEqualOperator(requirement.RequirementOperator);

                        result = operatorValue;
                        
                        // Customer attributes come from XML stored on the customer itself, not
                        // from a store-scoped generic attribute.
                        var customerAttributesXml = customer.CustomCustomerAttributesXML;

                        if (!string.IsNullOrEmpty(customerAttributesXml) && !string.IsNullOrWhiteSpace(requirement.RequirementProperty))
                        {
                            var attrId = 0;
                            if (int.TryParse(requirement.RequirementProperty, out attrId))
                            {
                                var customerAttributes = await _customerAttributeParser.ParseAttributesAsync(customerAttributesXml);
                                var customerAttribute = customerAttributes.FirstOrDefault(at => at.Id == attrId);

                                if (customerAttribute != null)
                                {
                                    var rValues = _customerAttributeParser.ParseValues(customerAttributesXml, customerAttribute.Id);
                                    for (var valCnt = 0; valCnt < rValues.Count; valCnt++)
                                    {
                                        string? value = rValues[valCnt];

                                        queryValue = value ?? "";

                                        // As with checkout attributes, predefined values are ids
                                        // whose stored Name is tested, while free-text values are
                                        // tested as they are.
                                        if (customerAttribute.ShouldHaveValues)
                                        {
                                            //attributes with predefined values (dropdownlist, radiobutton list, checkboxes)
                                            if (int.TryParse(value, out var attrValueId))
                                            {
                                                var customerAttributeValue = await _customerAttributeService.GetAttributeValueByIdAsync(attrValueId);
                                                if (customerAttributeValue != null)
                                                {
                                                    result = TestString(customerAttributeValue.Name, requirement.RequirementValue,
                                                        requirement.RequirementOperator);
                                                    
                                                    // Stops at the first value whose test differs from
                                                    // the seed.
                                                    if (result != operatorValue)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            result = TestString(value, requirement.RequirementValue, requirement.RequirementOperator);
                                            
                                            if (result != operatorValue)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        
                        break;
                    }
                    case RequirementCategory.Product:
                    {
                        // The property chooses which product aspect is checked, per cart item:
                        // Category, Manufacturer, Vendor or Warehouse.
                        if (Enum.TryParse(requirement.RequirementProperty, out ProductOperators productPropertyType))
                        {
                            // A Product requirement that reads no usable product stays false.
                            result = false;
                            // Unlike the attribute categories, the seed is applied only inside the
                            // Category and Manufacturer loops, not before the cart scan.
                            var operatorValue = IsNotEqualOperator(requirement.RequirementOperator);

                            var productOptionId = 0;
                            // RequirementValue must be a positive integer for every product
                            // aspect, even though only Category uses the parsed number. For
                            // example, "0" or "abc" makes the requirement false without reading
                            // the cart.
                            if (cart.Any() && int.TryParse(requirement.RequirementValue, out productOptionId) && productOptionId > 0)
                            {
                                // Starts as null, so a cart whose products all fail to load shows
                                // an empty value in the debug line.
                                queryValue = null;

                                if (showDebugInfo)
                                {
                                    debugSb.AppendLine($"  - Cart: {cart.Count}");
                                }
                                
                                foreach (var sci in cart)
                                {
                                    var prod = await _productService.GetProductByIdAsync(sci.ProductId);
                                    if (prod == null)
                                    {
                                        continue;
                                    }

                                    if (showDebugInfo)
                                    {
                                        debugSb.AppendLine($"  - Product: {prod.Id}");
                                    }
                                    
                                    switch (productPropertyType)
                                    {
                                        case ProductOperators.Category:
                                            var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(prod.Id, true);
                                            
                                            // A product with no categories is tested as an empty
                                            // string against the requirement value.
                                            if (!productCategories.Any())
                                            {
                                                if (showDebugInfo)
                                                {
                                                    debugSb.AppendLine($"    - Category: Without category");
                                                }
                                                
                                                queryValue = "";
                                                result = TestString(queryValue, requirement.RequirementValue,
                                                    requirement.RequirementOperator);
                                                
                                                // This break leaves the switch only, so the
                                                // ForAllCart check below still applies to this
                                                // product.
                                                break;
                                            }

                                            result = operatorValue;
                                            
                                            foreach (var productCategory in productCategories)
                                            {
                                                queryValue = productCategory.CategoryId.ToString();

                                                // Category matching goes through IsChildAsync with
                                                // the parsed option id and each of the product's
                                                // category ids, not through TestString. The loop
                                                // stops once the outcome differs from the seed.
                                                result = await IsChildAsync(productOptionId, productCategory.CategoryId, requirement, debugSb);
                                                 
                                                if (showDebugInfo)
                                                {
                                                    debugSb.AppendLine($"    - Category: {productCategory.CategoryId}, result: {result}");
                                                }
                                                
                                                if (result != operatorValue)
                                                {
                                                    break;
                                                }
                                            }
                                            // Leaves the switch after the category loop, whichever
                                            // way that loop ended.
                                            break;
                                        case ProductOperators.Manufacturer:
                                        {
                                            var productManufacturers =
                                                await _manufacturerService.GetProductManufacturersByProductIdAsync(prod.Id, true);

                                            // A product with no manufacturers is tested as an
                                            // empty string, as in the Category case.
                                            if (!productManufacturers.Any())
                                            {
                                                if (showDebugInfo)
                                                {
                                                    debugSb.AppendLine($"    - Manufacturer: Without manufacturer");
                                                }
                                                
                                                queryValue = "";
                                                result = TestString(queryValue, requirement.RequirementValue,
                                                    requirement.RequirementOperator);

                                                break;
                                            }

                                            result = operatorValue;

                                            foreach (var productManufacturer in productManufacturers)
                                            {
                                                queryValue = productManufacturer.ManufacturerId.ToString();

                                                // Manufacturer ids are compared as strings, one
                                                // manufacturer at a time, with the same seed and
                                                // stop rule.
                                                result = TestString(queryValue, requirement.RequirementValue,
                                                    requirement.RequirementOperator);
                                                
                                                if (result != operatorValue)
                                                {
                                                    break;
                                                }
                                            }

                                            break;
                                        }
                                        case ProductOperators.Vendor:
                                            queryValue = prod.VendorId.ToString();
                                            // Vendor is a single value per product, compared as an
                                            // integer.
                                            result = TestIntegers(prod.VendorId, requirement.RequirementValue,
                                                requirement.RequirementOperator);
                                            
                                            break;
                                        case ProductOperators.Warehouse:
                                        {
                                            // A product that uses multiple warehouses is treated
                                            // as warehouse 0. For example, UseMultipleWarehouses
                                            // true with WarehouseId 5 compares 0, not 5.
                                            queryValue = (prod.UseMultipleWarehouses ? 0 : prod.WarehouseId).ToString();
                                            result = TestIntegers(
                                                prod.UseMultipleWarehouses ? 0 : prod.WarehouseId,
                                                requirement.RequirementValue, requirement.RequirementOperator);
                                            
                                            break;
                                        }
                                    }
                                    
                                    // && binds tighter than ||. With ForAllCart, the first failing
                                    // product stops the scan with false, so true needs every
                                    // loaded product to pass. Without it, the first passing
                                    // product stops with true. Example: with three products,
                                    // ForAllCart off and the second passing, the loop ends true
                                    // and the third is never loaded.
                                    if (requirement.ForAllCart && !result || !requirement.ForAllCart && result)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        break;
                    }
                }

                if (showDebugInfo)
                {
                    if (requirement.IsGroup)
                    {
                        // Groups print no value, since their outcome comes from the children
                        // logged by the recursive call.
                        debugSb.AppendLine($"- Passed: {result}");
                    }
                    else
                    {
                        // Shows the value last read, which for multi-valued categories is the
                        // value where scanning stopped.
                        debugSb.AppendLine($"- Passed: {result} (Value: {queryValue})");
                    }

                    // Each requirement's lines are sent as one log entry, and the builder is
                    // cleared so the next requirement starts empty.
                    await LogIfEnabledAsync(debugSb.ToString());
                    debugSb.Clear();
                }

                // Short-circuits the list: And stops at the first false and Or stops at the first
                // true. Otherwise the loop runs on and the last requirement's result is returned.
                // Example: Or over [false, true, false] returns true after the second; And over
                // [true, false, true] returns false after the second.
                if (result == false && groupInteractionType == GroupInteractionType.And || result == true && groupInteractionType == GroupInteractionType.Or)
                {
                    break;
                }
            }

            // For a completed And list this is true, and for a completed Or list it is false,
            // since any other outcome would have stopped the loop earlier.
            return result;
        }
    }
}
