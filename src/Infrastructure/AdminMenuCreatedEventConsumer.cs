/*
 * Adds this plugin's entries to the admin menu each time the menu-created event is handled, and
 * only for a root menu and a user allowed to manage plugins. It finds the root's child with system
 * name "Plugin.Shipping", or creates and appends a shipping node, then adds one grouping item
 * there. Beneath that item it hangs a link to the create page and a link to the list page. Titles
 * are read from localized resources every time the event fires.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShippingRules.Infrastructure;

/// <summary>
/// Represents the consumer which handle the administration menu creating event 
/// </summary>
public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    public AdminMenuCreatedEventConsumer(ILocalizationService localizationService,
        IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Handle the administration menu creating event
    /// </summary>
    /// <param name="eventMessage">The event message</param>
    /// <returns></returns>
    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        // With no root menu there is nothing to attach to, so the handler stops before any lookup.
        if (eventMessage.RootMenuItem == null)
            return;

        // Users lacking the plugin-management permission get none of these entries, since the
        // return comes before any node is touched.
        if (!await _permissionService.AuthorizeAsync("ManagePlugins"))
            return;

        var rootNode = eventMessage.RootMenuItem;

        // FirstOrDefault yields null when no child matches, which sends control into the block
        // that builds a parent node.
        var shippingNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "Plugin.Shipping");

        if (shippingNode == null)
        {
            shippingNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Shipping",
                Title = "Shipping",
                IconClass = "fas fa-truck"
            };

            rootNode.ChildNodes.Add(shippingNode);
        }

        var manageMenuItem = new AdminMenuItem()
        {
            Title = await _localizationService.GetResourceAsync("Plugins.Custom.Sample.Menu"),
            Visible = true,
            SystemName = "Plgin.Shipping.ShippingRule",
            IconClass = "fas fa-truck"
        };
  
        shippingNode.ChildNodes.Add(manageMenuItem);
        // The list is replaced by a new one sorted by title, so the new item lands in alphabetical
        // place among its siblings.
        shippingNode.ChildNodes = shippingNode.ChildNodes.OrderBy(p => p.Title).ToList();

        var ruleMenuItem = new AdminMenuItem()
        {
            Title = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Shipping.ShippingRule"),
            Url = "/Admin/ShippingRulesAdmin/Create/",
            Visible = true,
            SystemName = "Plgin.Shipping.ShippingRule.New",
            IconClass = "far fa-circle"
        };

        // The grouping item's own children are never sorted, so they show in the order added: the
        // create link, then the list link.
        manageMenuItem.ChildNodes.Add(ruleMenuItem);

        var couponCodeItem = new AdminMenuItem()
        {
            Title = await _localizationService.GetResourceAsync("ShippingRules.Common.CouponCode.Menu"),
            Url = "/Admin/ShippingRulesAdmin/List/",
            Visible = true,
            SystemName = "Plgin.Shipping.ShippingRule.CouponCode",
            IconClass = "far fa-circle"
        };

        manageMenuItem.ChildNodes.Add(couponCodeItem);
    }
}
