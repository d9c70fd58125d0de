using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelroTra.TunnelHost.Infrastructure;

internal class Program {
    private static void Main(string[] args) {
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureLogging(logging => {
                logging.ClearProviders();
                logging.AddSimpleConsole(options => {
                    options.TimestampFormat = "yyyy-MM-dd HH:mm:ss ";
                    options.SingleLine = true;
                });
            })
            .ConfigureServices(services => {
                services.AddSingleton<TunnelHostManager>();
                services.AddHostedService<PipeServer>();
            })
            .Build()
            .Run();
    }
}
