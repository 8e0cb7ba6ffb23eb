/*
 * Decides whether a product's category satisfies a rule category by testing the rule category
 * first and then recursing through its subcategories, with the requirement's operator choosing
 * between require-all and first-match logic. Debug lines are appended only when showDebugInfo is
 * set.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services;

public partial class AdvancedShippingService : ShippingService
{
    #region Utilities

    /// <summary>
    /// In require-all mode a single failing category in the subtree returns false; otherwise the
    /// first matching category returns true.
    /// </summary>
    protected async Task<bool> IsChildAsync(int ruleCategoryId, int productCategoryId, RequirementForCaching requirement, StringBuilder debug)
    {
        var requirementOperator = requirement.RequirementOperator;

        var isMatch = TestIntegers(productCategoryId, ruleCategoryId, requirementOperator);

        // Require-all stops at a failed test, the other mode stops at a passed one; every other
        // case goes on to the subcategories.
        if (IsRequireAll(requirementOperator))
        {
            if (!isMatch)
            {
                if (showDebugInfo)
                    debug.AppendLine($"IsChildAsync - Check 'ruleCategoryId:{ruleCategoryId}' IS REQUIRED, However - 'productCategoryId:{productCategoryId}' does not match, return:{isMatch}");
                return isMatch;
            }
        }
        else if (isMatch)
        {
            if (showDebugInfo)
                debug.AppendLine($"IsChildAsync - Check 'ruleCategoryId:{ruleCategoryId}' No required, however 'productCategoryId:{productCategoryId}' does match, return:{isMatch}");
            return isMatch;
        }

        // For example, rule 5 with children 7 and 9 and product 9 in first-match mode: 5 and 7
        // fail, 9 matches, so true is returned.
        IList<Category> children = await _categoryService.GetAllCategoriesByParentCategoryIdAsync(ruleCategoryId, true);
        foreach (var child in children)
        {
            var categoryId = child.Id;
            isMatch = await IsChildAsync(categoryId, productCategoryId, requirement, debug);
            if (showDebugInfo)
                debug.AppendLine($"IsChildAsync - Check Subcategory:{categoryId} is Child of 'productCategoryId:{productCategoryId}', return result:{isMatch}");
            if (IsRequireAll(requirementOperator))
                if (!isMatch)
                {
                    if (showDebugInfo)
                        debug.AppendLine($"IsChildAsync - Check Category No Match, return:{isMatch}");
                    return isMatch;
                }
            if (!IsRequireAll(requirementOperator))
                if (isMatch)
                {
                    if (showDebugInfo)
                        debug.AppendLine($"IsChildAsync - Check Category IS Child, return:{isMatch}");
                    return isMatch;
                }
        }
        // With no subcategories this is the rule category's own result; in require-all mode after
        // the loop it is the last child's result.
        return isMatch;
    }

    #endregion
}
