/*
 * Serves the admin home page and the plug-in install and uninstall actions. Index first publishes
 * a SystemWarningCreatedEvent and awaits it, so anything handlers add to its SystemWarnings is in
 * place before the view reads it. It then builds one PluginRow per plug-in descriptor. Install and
 * Uninstall find the descriptor whose SystemName equals the posted name and redirect back to
 * Index, and First throws if none matches.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;

namespace Example.Controllers;

/// <summary>The host's admin home: the system warnings, and the plug-ins with their install and uninstall buttons.</summary>
public class HomeController(IPluginService pluginService, IEventPublisher eventPublisher) : Controller
{
    /// <summary>
    /// Installed is true when the service reports a non-empty installed version for the descriptor.
    /// </summary>
    public record PluginRow(PluginDescriptor Descriptor, bool Installed, string ConfigurationUrl);

    public async Task<IActionResult> Index()
    {
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        var plugins = new List<PluginRow>();
        foreach (var descriptor in pluginService.GetPluginDescriptors())
            plugins.Add(new PluginRow(descriptor, !string.IsNullOrEmpty(await pluginService.GetInstalledVersionAsync(descriptor)),
                pluginService.GetPluginInstance(descriptor).GetConfigurationPageUrl()));
        ViewBag.Warnings = warnings.SystemWarnings;
        return View(plugins);
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        await pluginService.InstallPluginAsync(pluginService.GetPluginDescriptors().First(d => d.SystemName == systemName));
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await pluginService.UninstallPluginAsync(pluginService.GetPluginDescriptors().First(d => d.SystemName == systemName));
        return RedirectToAction(nameof(Index));
    }
}
