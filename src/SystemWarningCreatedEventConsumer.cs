/*
 * Adds an admin system warning whenever TestDataPlugin returns a non-empty message, with the
 * plugin system name as a prefix.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Shipping.ShippingRules;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
    {
        _testDataPlugin = vsn;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
        // A null or empty message adds no warning.
        if (string.IsNullOrEmpty(message)) return;
        
        // DontEncode leaves the text unencoded, so any markup in the message is rendered as is.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + " - " + message,
            DontEncode = true
        });
    }
}
