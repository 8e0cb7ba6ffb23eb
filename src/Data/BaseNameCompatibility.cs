using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Data.Mapping;
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Shipping.ShippingRules.Data
{
    /// <summary>
    /// Represents a name compatibility between the names of domains and database tables
    /// </summary>
    public class BaseNameCompatibility : INameCompatibility
    {
        /// <summary>
        /// Gets a dictionary of table names
        /// </summary>
        public Dictionary<Type, string> TableNames => new()
        {
            { typeof(ShippingRule), "ShippingRule" },
            { typeof(ShippingRuleCouponCode), "ShippingRule_CouponCode_Mapping" },
            { typeof(ShippingRuleProduct), "ShippingRule_Product_Mapping" },
            { typeof(ShippingRuleRequirement), "ShippingRule_Requirement" }
        };

        /// <summary>
        /// Gets a dictionary of column names
        /// </summary>
        public Dictionary<(Type, string), string> ColumnName => new();
    }
}
