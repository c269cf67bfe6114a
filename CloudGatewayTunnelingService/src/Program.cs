/*
 * Builds the generic host, configures it to run as a Windows service named
 * CloudGatewayTunnelingService, and registers the tunneling BackgroundService. Run then blocks
 * until the host shuts down.
 */
using Cloud_Gateway_Tunneling_Service;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "CloudGatewayTunnelingService";
        });
        builder.Services.AddHostedService<CloudGatewayTunnelingService>();

        var host = builder.Build();
        host.Run();
    }

}
