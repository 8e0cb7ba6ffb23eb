/*
 * Sends messages to the logger only while the debug flag is set.
 */
using Nop.Services.Shipping;
using System.Threading.Tasks;


namespace MelveVo.Plugin.Shipping.ShippingRules.Services;

public partial class AdvancedShippingService : ShippingService
{
    #region Logging
    private async Task LogIfEnabledAsync(string message)
    {
        // When the flag is off, the logger is never called.
        if (!showDebugInfo)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion
}
