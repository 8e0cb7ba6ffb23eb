/*
 * Carries one product linked to a shipping rule into the admin views. It holds the link's rule and
 * product ids, the product's name, SKU, type and published flag, and a summary of its attributes.
 * The nested records give each attribute its prompt, required flag and control type, plus its
 * selectable values.
 */
using Nop.Core.Domain.Catalog;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a product of a shipping rule
/// </summary>
public record ShippingRuleProductModel : BaseNopEntityModel
{
    public int ShippingRuleId { get; set; }

    public int ProductId { get; set; }

    public string ProductName { get; set; }

    public string ProductSku { get; set; }

    public ProductType ProductType { get; set; }

    public bool Published { get; set; }

    public bool HasProductAttributes { get; set; }

    public string AttributeInfo { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so a product without attributes enumerates
    /// nothing.
    /// </summary>
    public IList<ProductAttributeModel> ProductAttributes { get; set; } = new List<ProductAttributeModel>();

    /// <summary>
    /// Also starts empty, so an item with no warnings needs no null check.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Represents an attribute of the product
    /// </summary>
    public record ProductAttributeModel : BaseNopEntityModel
    {
        public int ProductAttributeId { get; set; }

        public string Name { get; set; }

        public string TextPrompt { get; set; }

        public bool IsRequired { get; set; }

        public AttributeControlType AttributeControlType { get; set; }

        public IList<ProductAttributeValueModel> Values { get; set; } = new List<ProductAttributeValueModel>();
    }

    /// <summary>
    /// Represents a value of a product attribute
    /// </summary>
    public record ProductAttributeValueModel : BaseNopEntityModel
    {
        public string Name { get; set; }

        public string ColorSquaresRgb { get; set; }

        /// <summary>
        /// Marks a value that is selected before the user chooses.
        /// </summary>
        public bool IsPreSelected { get; set; }
    }
}
