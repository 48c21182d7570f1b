using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using WhiteboardBase;

namespace ClientVelvevo.Tests
{
    /// <summary>
    /// The stand-in server, started once for the tests on the addresses of OwnerSettings.json, with
    /// the client joined to it as the start joins it, and a browser that follows a sign-in page's redirect.
    /// </summary>
    internal static class StandInHost
    {
        private static readonly Lazy<StandInServer> server = new Lazy<StandInServer>(() =>
        {
            // The user settings go to a folder of the tests, not to the user's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ClientVelvevo.Tests"));
            var started = new StandInServer { Log = line => { } };
            started.Start();
            Utils.OpenBrowser = url => Task.Run(async () =>
            {
                using (var browser = new HttpClient())
                {
                    await browser.GetAsync(url);
                }
            });
            ClientMeetingManager.Default.Start();
            return started;
        });

        public static StandInServer Server => server.Value;

        /// <summary>Signs in with a password as SignInWindow does.</summary>
        public static Task SignInAsync(string email, string password)
        {
            _ = Server;
            ApplicationManager.Default.RmsUserName = email;
            ApplicationManager.Default.RmsUserPassword = password;
            return RmsService.Default.LoginAsync(CancellationToken.None);
        }

        /// <summary>Waits for <paramref name="task"/>, failing after ten seconds.</summary>
        public static async Task<T> Within<T>(Task<T> task)
        {
            await Within((Task)task);
            return await task;
        }

        public static async Task Within(Task task)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))) != task)
                throw new TimeoutException("Nothing came within ten seconds.");
            await task;
        }
    }
}
