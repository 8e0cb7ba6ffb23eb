using Nop.Core.Domain.Logging;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Shipping.ShippingRules.Logger;

/// <summary>
/// Writes the plug-in's debug lines to the host's log when it was made enabled
/// </summary>
public class ZENDATRALogger
{
    private readonly bool _enabled;

    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
    }

    public async Task LogMessageAsync(string message)
    {
        if (_enabled)
            await EngineContext.Current.Resolve<ILogger>().InsertLogAsync(LogLevel.Debug, message);
    }
}
