namespace Selrelia.Server;

/// <summary>Без аргументов — сервер до остановки; с аргументами — команда обслуживания (restore — до создания App).</summary>
public static class Program
{
    /// <summary>
    /// No arguments runs the server until shutdown. "restore" runs before any App exists. Any other
    /// first argument goes to ServerHost.Cli.
    /// </summary>
    public static int Main(string[] args)
    {
        var opt = ServerOptions.FromEnvironment();
        try
        {
            if (args.Length == 0) { ServerHost.Build(opt).web.Run(); return 0; }
            if (args[0] == "restore")
            {
                var i = Array.IndexOf(args, "--file");
                if (i < 0 || i + 1 >= args.Length) throw new ArgumentException("не указан --file");
                ServerHost.Restore(args[i + 1], opt.DataDir, args.Contains("--force"));
                Console.WriteLine("Восстановлено в " + Path.GetFullPath(opt.DataDir));
                return 0;
            }
            // Cli gets the full command line, so its args[1] is the command.
            return ServerHost.Cli(Environment.GetCommandLineArgs(), opt, Console.Out);
        }
        catch (Exception e) when (e is ApiException or ArgumentException or FormatException or IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException || e is InvalidOperationException && args[0] == "restore")
        {
            // InvalidOperationException counts as a user error only for restore, where it means a
            // non-empty data directory or a bad archive path.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
