using Microsoft.Extensions.Hosting;

namespace Selrelia.Server;

/// <summary>Фоновое обслуживание: каждую минуту закрывает попытки с истёкшим сроком, раз в час чистит данные по срокам хранения и лимитер.</summary>
public sealed class Maintenance(App app) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        var tick = 0;
        // The do-while runs the first sweep at startup, before any wait.
        do
        {
            try
            {
                app.SweepExpired();
                // Post-increment from 0, so Purge runs on the first pass and then every 60th
                // minute.
                if (tick++ % 60 == 0) app.Purge();   // Purge чистит и RateLimiter
            }
            catch (Exception e) { Console.Error.WriteLine($"[{DateTime.UtcNow:O}] обслуживание: {e.Message}"); }
        }
        while (await timer.WaitForNextTickAsync(ct));
    }
}
