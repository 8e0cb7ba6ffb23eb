using System.Data;
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Shipping.ShippingRules.Data
{
    /// <summary>
    /// Represents a shipping rule requirement entity builder
    /// </summary>
    public partial class ShippingRuleRequirementBuilder : NopEntityBuilder<ShippingRuleRequirement>
    {
        /// <summary>
        /// Apply entity configuration
        /// </summary>
        /// <param name="table">Create table expression builder</param>
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            _ = table.
               WithColumn(nameof(ShippingRuleRequirement.ShippingRuleId)).AsInt32().ForeignKey<ShippingRule>().
               WithColumn(nameof(ShippingRuleRequirement.ParentId)).AsInt32().Nullable().ForeignKey<ShippingRuleRequirement>(onDelete: Rule.None);
        }
    }
}
