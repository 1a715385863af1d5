/*
 * Runs Velopack startup, then starts the WPF app unless another instance in this session owns the
 * mutex.
 */
using System.Threading;

namespace Ellerio.Lite.App;

internal static class Program
{
    [STAThread]
    internal static void Main()
    {
        Velopack.VelopackApp.Build().Run();
        using var mutex = new Mutex(true, @"Local\DalnoTra", out bool first);
        if (!first) return;
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
