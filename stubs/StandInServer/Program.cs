// Stand-in for every server the ClientVelvevo client talks to (RMS, proximity, pod, Google Drive,
// OneDrive), run by hand: `mono StandInServer.exe` on Linux, StandInServer.exe on Windows. Point the
// client's OwnerSettings.json at it (its defaults already do). The tests start StandInServer in-process.
using System;
using System.Threading;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var server = new StandInServer();
            try
            {
                server.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The stand-in could not start: " + ex.Message);
                return 1;
            }
            using (server)
            {
                Console.WriteLine("Stand-in servers:");
                Console.WriteLine("  RMS          http://localhost:" + server.RmsPort + "/");
                Console.WriteLine("  Proximity    http://localhost:" + server.ProximityPort + "/?s=r3&k=PIN&t=0");
                Console.WriteLine("  Google Drive http://localhost:" + server.GooglePort + "/drive/  (sign-in /oauth/)");
                Console.WriteLine("  OneDrive     http://localhost:" + server.OneDrivePort + "/drive/  (sign-in /oauth/)");
                Console.WriteLine("  Pod          http://localhost:" + server.PodPort + "/api/pod  " + (server.DiscoveryRunning
                    ? "(discovery on UDP " + server.DiscoveryPort + ", answering " + StandInServer.GetLocalIp() + ")"
                    : "(no UDP discovery)"));
                Console.WriteLine("Accounts:");
                Console.WriteLine("  alice@example.com / alice-pass  (Alice Smith, can create rooms)");
                Console.WriteLine("  bob@example.com / bob-pass      (Bob Jones)");
                Console.WriteLine("  carol@example.com / carol-pass  (Carol White, two-step by e-mail: the code is printed here)");
                Console.WriteLine("  dave@example.com                (Dave Brown, signs in with the Google button)");
                Console.WriteLine("Meeting \"Weekly meeting\": ID 123-456-789, PIN 4321, guests allowed.");
                Console.WriteLine("Pod \"" + server.Pod.Name + "\": PIN " + server.Pod.Pin + ".");
                Console.WriteLine("Press Enter or Ctrl+C to stop.");

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                var reader = new Thread(() =>
                {
                    // No console input (stdin closed): only Ctrl+C stops.
                    if (Console.In.ReadLine() != null)
                        stop.Set();
                }) { IsBackground = true };
                reader.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
