/*
 * Drives the shipping-rules admin pages over HTTP against the test application. Checks the results
 * both in the HTML or JSON the pages answer and through the plug-in's services, read in a separate
 * scope. Forms are built by RuleForm, values are scraped out of the returned markup with regular
 * expressions, and rules are read back through RulesAsync with hidden rules included. Several
 * tests call Single right after creating one rule, and one asserts an empty rule list first, so
 * each test expects to start with no rules stored.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Shipping.ShippingRules;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Tests;

public class AdminTests : AppTest
{
    /// <summary>
    /// Route prefix of the plug-in's admin controller; every URL in the tests is built from it, as
    /// in Admin + "Create".
    /// </summary>
    private const string Admin = "/Admin/ShippingRulesAdmin/";

    /// <summary>
    /// Takes the inner markup of the first select named selectName and returns the value of each
    /// option written as selected="selected" directly followed by value; when no such select exists
    /// the captured group is empty and so is the list, and options with their attributes in another
    /// order are not found.
    /// </summary>
    private static List<string> Selected(string html, string selectName) =>
        Regex.Matches(Regex.Match(html, $"<select[^>]*name=\"{selectName}\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value,
            "<option selected=\"selected\" value=\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// Reads every rule, hidden ones included, through the rules service inside App.RunAsync, so
    /// the checks see what was stored rather than what a page shows.
    /// </summary>
    private Task<IList<ShippingRule>> RulesAsync() => App.RunAsync(async services =>
        (IList<ShippingRule>)await services.GetRequiredService<IShippingRulesService>().GetAllShippingRulesAsync(showHidden: true));

    /// <summary>
    /// Builds the nine fields of a minimal valid rule form and appends the extra pairs after them,
    /// so RuleForm("x", ("save", "")) yields ten pairs; the submit key, such as save or
    /// save-continue, comes in through more.
    /// </summary>
    private static (string, object)[] RuleForm(string name, params (string, object)[] more) =>
    [
        ("Name", name), ("IsActive", true), ("Priority", 1), ("ActionTypeId", 0), ("NextStepId", 0), ("CalculationTypeId", 0),
        ("Rate", 5), ("Percent", 0), ("IncludeShippingMethods", "Ground"), .. more
    ];

    [Fact]
    public async Task ConfigurePageFromThePluginLinkSavesTheSettings()
    {
        var home = await App.CreateClient().GetStringAsync("/Admin");
        // The Configure link is read off the admin home page; new Uri needs an absolute href, and
        // PathAndQuery keeps only the path and query for the test client.
        var link = new Uri(Regex.Match(home, "href=\"([^\"]*)\">Configure<").Groups[1].Value).PathAndQuery;
        Assert.Contains("Shipping rules settings", await App.CreateClient().GetStringAsync(link));

        // The save key stands for the submit button, and showDebugInfo is posted under the
        // setting's own lower-case name.
        await App.PostAsync(link, ("Enabled", true), ("showDebugInfo", true), ("SerialNumber", "KEY-1"), ("save", ""));

        // The settings are loaded through the setting service afterwards, so the check covers what
        // was stored, not only what the form showed.
        var settings = await App.RunAsync(async services =>
            (ShippingRulesSettings)services.GetRequiredService<ISettingService>().LoadSetting(typeof(ShippingRulesSettings)));
        Assert.True(settings.Enabled);
        Assert.True(settings.showDebugInfo);
        Assert.Equal("KEY-1", settings.SerialNumber);
        Assert.Contains("Expired", await App.CreateClient().GetStringAsync(link));
    }

    [Fact]
    public async Task AdminMenuHasThePluginEntriesAndTheirLinksAnswer()
    {
        var home = await App.CreateClient().GetStringAsync("/Admin");
        // Each menu title must appear as exact link text, its href must start with the admin
        // prefix, and a GET of that href must succeed.
        foreach (var title in new[] { "Add a shipping rule", "Coupon codes" })
        {
            var url = Regex.Match(home, $"<a href=\"([^\"]*)\">{title}</a>").Groups[1].Value;
            Assert.StartsWith(Admin, url);
            (await App.CreateClient().GetAsync(url)).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task RulesAreListedCreatedEditedAndDeleted()
    {
        // An empty name must be refused with the validation message in the returned page and must
        // leave no rule stored.
        var refused = await (await App.PostAsync(Admin + "Create", RuleForm("", ("save", "")))).Content.ReadAsStringAsync();
        Assert.Contains("Please provide a name for the shipping rule.", refused);
        Assert.Empty(await RulesAsync());

        // save-continue is expected to redirect to the new rule's edit page; the client follows
        // the redirect, so RequestMessage holds the final URI checked below.
        var created = await App.PostAsync(Admin + "Create", RuleForm("Express rule", ("SelectedStoreIds", 1), ("SelectedCustomerRoleIds", 2), ("save-continue", "")));
        var id = (await RulesAsync()).Single().Id;
        Assert.EndsWith($"/Edit/{id}", created.RequestMessage.RequestUri.AbsolutePath);
        // The List grid answers JSON whose Data array holds the rule models.
        Assert.Equal("Express rule", (await App.PostJsonAsync(Admin + "List")).GetProperty("Data")[0].GetProperty("Name").GetString());

        // The edit page must preselect the store and role posted at creation; the edit post sends
        // them back so the mappings survive the rename.
        var edit = await App.CreateClient().GetStringAsync(Admin + "Edit/" + id);
        var stores = Selected(edit, "SelectedStoreIds");
        var roles = Selected(edit, "SelectedCustomerRoleIds");
        Assert.Equal(["1"], stores);
        Assert.Equal(["2"], roles);
        await App.PostAsync(Admin + "Edit", RuleForm("Renamed", ("Id", id), ("SelectedStoreIds", stores[0]), ("SelectedCustomerRoleIds", roles[0]), ("save", "")));
        var rule = (await RulesAsync()).Single();
        Assert.Equal("Renamed", rule.Name);
        // Store mappings and ACL records are checked through their own services, the ACL records
        // being keyed by the rule's id and the entity name ShippingRule.
        await App.RunAsync(async services =>
        {
            Assert.Equal(new[] { 1 }, await services.GetRequiredService<IStoreMappingService>().GetStoresIdsWithAccessAsync(rule));
            Assert.Equal(new[] { 2 }, await services.GetRequiredService<IAclService>().GetCustomerRoleIdsWithAccessAsync(rule.Id, nameof(ShippingRule)));
        });

        await App.PostAsync(Admin + "Delete/" + id);
        Assert.Empty(await RulesAsync());
    }

    [Fact]
    public async Task SixthRuleIsRefusedWithoutALicenceKey()
    {
        // Five rules are accepted without a licence key; the sixth post must be refused with the
        // limit message and must leave the count at five.
        for (var i = 1; i <= 5; i++)
            await App.PostAsync(Admin + "Create", RuleForm("Rule " + i, ("save", "")));

        var refused = await (await App.PostAsync(Admin + "Create", RuleForm("Rule 6", ("save", "")))).Content.ReadAsStringAsync();
        Assert.Contains("Maximum number of shipping rules has been exceeded", refused);
        Assert.Equal(5, (await RulesAsync()).Count);
    }

    [Fact]
    public async Task CouponCodesAreAddedChangedListedAndDeleted()
    {
        await App.PostAsync(Admin + "Create", RuleForm("Coupons", ("save", "")));
        var id = (await RulesAsync()).Single().Id;
        // Lists the codes of the rule for one value of Apply, so applying and skipping codes are
        // read back separately.
        async Task<List<string>> CodesAsync(bool apply) => (await App.PostJsonAsync(Admin + "CouponCodeList", ("ShippingRuleId", id), ("Apply", apply)))
            .GetProperty("Data").EnumerateArray().Select(c => c.GetProperty("CouponCode").GetString()).ToList();

        // A code of a single space must come back as JSON with an error property.
        Assert.True((await App.PostJsonAsync(Admin + "CouponCodeInsert", ("ShippingRuleId", id), ("CouponCode", " "), ("Apply", true))).TryGetProperty("error", out _));
        await App.PostJsonAsync(Admin + "CouponCodeInsert", ("ShippingRuleId", id), ("CouponCode", "SHIPFREE"), ("Apply", true));
        await App.PostJsonAsync(Admin + "CouponCodeInsert", ("ShippingRuleId", id), ("CouponCode", "NOSHIP"), ("Apply", false));
        Assert.Equal(["SHIPFREE"], await CodesAsync(true));
        Assert.Equal(["NOSHIP"], await CodesAsync(false));

        // Takes the id of the first applying code, SHIPFREE; the update post below sends no Apply
        // field, yet the renamed code is still expected among the applying ones.
        var codeId = (await App.PostJsonAsync(Admin + "CouponCodeList", ("ShippingRuleId", id), ("Apply", true))).GetProperty("Data")[0].GetProperty("Id").GetInt32();
        await App.PostAsync(Admin + "CouponCodeUpdate", ("Id", codeId), ("ShippingRuleId", id), ("CouponCode", "SHIPFREE2"));
        Assert.Equal(["SHIPFREE2"], await CodesAsync(true));

        // Delete takes the code's id under the lower-case key id.
        await App.PostAsync(Admin + "CouponCodeDelete", ("id", codeId));
        Assert.Empty(await CodesAsync(true));
    }

    [Fact]
    public async Task ProductsAreAddedFromThePopupGivenAttributesListedAndDeleted()
    {
        await App.PostAsync(Admin + "Create", RuleForm("Products", ("save", "")));
        var id = (await RulesAsync()).Single().Id;
        async Task<JsonElement> ProductsAsync() => (await App.PostJsonAsync(Admin + "ProductList", ("ShippingRuleId", id))).GetProperty("Data");

        // The add-product popup grid searches by name; Hood is expected to find Hoodie first.
        var found = (await App.PostJsonAsync(Admin + "ProductAddPopupList", ("SearchProductName", "Hood"))).GetProperty("Data");
        Assert.Equal("Hoodie", found[0].GetProperty("Name").GetString());
        // The rule id travels in the query string, while the chosen product ids are form fields.
        await App.PostAsync($"{Admin}ProductAddPopup?shippingRuleId={id}", ("SelectedProductIds", found[0].GetProperty("Id").GetInt32()), ("save", ""));
        var product = (await ProductsAsync())[0];
        Assert.Equal("Hoodie", product.GetProperty("ProductName").GetString());
        // The listed product must report that it has attributes, which the attribute popup below
        // then sets.
        Assert.True(product.GetProperty("HasProductAttributes").GetBoolean());

        // productId here is the id of the rule's product entry from ProductList, and it addresses
        // both the popup GET and its POST.
        var productId = product.GetProperty("Id").GetInt32();
        var popup = await App.CreateClient().GetStringAsync($"{Admin}ProductAttributePopup/{productId}");
        // Finds the select named product_attribute_ followed by digits and the value of its option
        // whose text is Blue, and posts that pair back as the popup form.
        var blue = Regex.Match(popup, "name=\"(product_attribute_\\d+)\">.*?<option value=\"(\\d+)\">Blue<", RegexOptions.Singleline);
        await App.PostAsync($"{Admin}ProductAttributePopup/{productId}", (blue.Groups[1].Value, blue.Groups[2].Value));
        Assert.Equal("Color: Blue", (await ProductsAsync())[0].GetProperty("AttributeInfo").GetString());

        await App.PostAsync(Admin + "ProductDelete", ("id", productId));
        Assert.Equal(0, (await ProductsAsync()).GetArrayLength());
    }

    [Fact]
    public async Task RequirementsAreGroupedConfiguredChangedListedAndDeleted()
    {
        await App.PostAsync(Admin + "Create", RuleForm("Requirements", ("save", "")));
        var id = (await RulesAsync()).Single().Id;
        var client = App.CreateClient();
        // Fetches the requirement tree of the rule; the query suffix carries requirementId,
        // parentId or deleteRequirement, which change the tree that comes back.
        async Task<JsonElement> TreeAsync(string query = "") => await App.GetJsonAsync($"{Admin}GetRequirements?externalId={id}{query}");

        // AddNewGroup creates a group named Addresses and answers its id as NewRequirementId.
        var groupId = (await App.GetJsonAsync($"{Admin}AddNewGroup?externalId={id}&name=Addresses")).GetProperty("NewRequirementId").GetInt32();
        await TreeAsync($"&requirementId={groupId}");

        // The configuration page for the ShippingAddress category must render the
        // RequirementProperty field.
        var url = (await App.GetJsonAsync($"{Admin}GetRequirementConfigurationUrl?systemName=ShippingAddress&externalId={id}")).GetProperty("url").GetString();
        Assert.Contains("name=\"RequirementProperty\"", await client.GetStringAsync(url));
        // For the Country property the values call answers an html fragment listing countries and
        // an operators array that must include NotEqual.
        var values = await App.PostJsonAsync(Admin + "GetRequirementValues", ("requirementProperty", "Country"), ("requirementCategory", "ShippingAddress"));
        Assert.Contains("United States", values.GetProperty("html").GetString());
        Assert.Contains(values.GetProperty("operators").EnumerateArray(), o => o.GetProperty("id").GetString() == "NotEqual");

        // Posted without a RequirementId, ConfigureOneRequirement creates a new requirement and
        // answers its id.
        var requirementId = (await App.PostJsonAsync(Admin + "ConfigureOneRequirement", ("ExternalId", id), ("RequirementCategory", "ShippingAddress"),
            ("RequirementProperty", "City"), ("RequirementOperator", "Equal"), ("RequirementValue", "Boston"))).GetProperty("NewRequirementId").GetInt32();
        // Passing parentId places the new requirement under the group: the tree's first entry is
        // the root, its first child is the Addresses group, and the group's child is the new
        // requirement.
        var tree = await TreeAsync($"&requirementId={requirementId}&parentId={groupId}");
        var group = tree.GetProperty("requirements")[0].GetProperty("ChildRequirements")[0];
        Assert.Equal("Addresses", group.GetProperty("RequirementName").GetString());
        Assert.Equal(requirementId, group.GetProperty("ChildRequirements")[0].GetProperty("RequirementId").GetInt32());

        // Posting the same requirement again with its RequirementId changes it in place, so its
        // configuration page must then show New York.
        await App.PostJsonAsync(Admin + "ConfigureOneRequirement", ("ExternalId", id), ("RequirementId", requirementId), ("RequirementCategory", "ShippingAddress"),
            ("RequirementProperty", "City"), ("RequirementOperator", "Equal"), ("RequirementValue", "New York"));
        Assert.Contains("value=\"New York\"", await client.GetStringAsync(group.GetProperty("ChildRequirements")[0].GetProperty("ConfigurationUrl").GetString()));

        // deleteRequirement=true removes the requirement and leaves the Addresses group with no
        // children.
        tree = await TreeAsync($"&requirementId={requirementId}&deleteRequirement=true");
        Assert.Equal(0, tree.GetProperty("requirements")[0].GetProperty("ChildRequirements")[0].GetProperty("ChildRequirements").GetArrayLength());
    }
}
