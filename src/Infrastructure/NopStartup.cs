using FluentValidation;
using MelveVo.Plugin.Shipping.ShippingRules.Factories;
using MelveVo.Plugin.Shipping.ShippingRules.Logger;
using MelveVo.Plugin.Shipping.ShippingRules.Models;
using MelveVo.Plugin.Shipping.ShippingRules.Services;
using MelveVo.Plugin.Shipping.ShippingRules.Validators;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Shipping.ShippingRules.Infrastructure;

public class NopStartup : INopStartup
{
    /// <summary>
    /// Add services to the application and configure service provider
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration root of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {

        //services
        services.AddTransient<IValidator<ShippingRuleModel>, ShippingRuleValidator>();
        services.AddScoped<IShippingRulesService, ShippingRulesService>();
        services.AddScoped<IShippingRulesFactory, ShippingRulesFactory>();



        //override standard services
        services.AddScoped<IShippingService, AdvancedShippingService>();

        services.AddScoped<TestDataPlugin>();
        //Init Logger
        services.AddScoped(_ => new ZENDATRALogger(true));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 2100;
}
