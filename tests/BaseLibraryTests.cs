/*
 * Tests the shared helpers of the client library, one behaviour per test: Messenger's dispatch of
 * a named message to an async handler and removal of that handler by owner; the
 * FormatToSerialString, RightToLast and LeftToFirst string helpers; CopyPropertiesFrom between
 * profile and room objects; FileUtils path expansion; and ApplicationManager settings kept in a
 * JSON file. The assembly attribute turns off parallel runs for every test class, because the
 * tests here and in the other classes share process-wide defaults such as Messenger.Default and
 * ApplicationManager.Default. A test that registers a handler or writes a file undoes it in a
 * finally block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ClientVelvevo;
using WhiteboardBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientVelvevo.Tests
{
    public class BaseLibraryTests
    {
        [Fact]
        public async Task Messenger_AwaitsATaskReturningHandlerWithTheSentArguments()
        {
            var owner = new object();
            bool? received = null;
            var finished = false;
            // The handler is wrapped as Func<bool, Task> so that NotifyAsync can await it. Because
            // of the 50 ms delay, finished is true right after NotifyAsync only if NotifyAsync
            // waited for the returned task, not just started it.
            Messenger.Default.RegisterAction(owner, "SetDesktopMenuClosed", new Func<bool, Task>(async closed =>
            {
                await Task.Delay(50);
                received = closed;
                finished = true;
            }));
            try
            {
                await Messenger.Default.NotifyAsync("SetDesktopMenuClosed", true);
                Assert.True(finished);
                Assert.Equal(true, received);

                // UnregisterAction removes handlers by the owner object given at registration, so
                // the second notify must not run the lambda and finished stays false.
                Messenger.Default.UnregisterAction(owner);
                finished = false;
                await Messenger.Default.NotifyAsync("SetDesktopMenuClosed", false);
                Assert.False(finished);
            }
            finally
            {
                // Unregistering again in finally keeps the handler off Messenger.Default if an
                // assertion throws first, and the success path expects a second call for the same
                // owner to do no harm.
                Messenger.Default.UnregisterAction(owner);
            }
        }

        [Theory]
        [InlineData("1234567", 7, "123-456")]
        [InlineData("123-4", 7, "123-4")]
        [InlineData("123-456-7890", 11, "123-456-789")]
        public void FormatToSerialString_GroupsAsThePinAndMeetingIdBoxesDo(string typed, int maxLength, string shown)
        {
            // The third case shows that the output is capped at maxLength characters, separators
            // included: 123-456-7890 with a limit of 11 becomes 123-456-789, eleven characters.
            Assert.Equal(shown, typed.FormatToSerialString(3, "-", maxLength));
        }

        [Fact]
        public void RightToLastAndLeftToFirst_SplitAsDiscoveryAndProbingUseThem()
        {
            // The discovery answer's last comma-separated part is the pod's address.
            Assert.Equal("192.168.1.20", "Room 1,http://192.168.1.20:8034/,192.168.1.20".RightToLast(",", false));
            // With no separator in the text, the whole string comes back. The last argument
            // decides whether the separator is kept: false drops it, and true in the query case
            // below makes the result start with ?.
            Assert.Equal("192.168.1.20", "192.168.1.20".RightToLast(",", false));
            // A typed address with a query keeps the "?" in the query part.
            Assert.Equal("?s=r3&k=1", "http://host/?s=r3&k=1".RightToLast("?", true));
            // A probe drops the query, and an address without one stays whole.
            Assert.Equal("http://host:8034/", "http://host:8034/?k=1?x".LeftToFirst("?", false));
            Assert.Equal("http://host:8034/", "http://host:8034/".LeftToFirst("?", false));
        }

        [Fact]
        public void CopyPropertiesFrom_RestoresTheProfileAndMergesARoom()
        {
            var user = new RmsUser { UserId = Guid.NewGuid().ToString(), NickName = "ann", City = "Rome", ChatServerUrl = "http://chat/" };
            var saved = new ProfileValues();
            // The profile is saved by copying matching properties into a ProfileValues object; the
            // user is then edited and restored from that snapshot.
            saved.CopyPropertiesFrom(user);
            user.NickName = "edited";
            user.City = null;
            user.AvatarDate = DateTimeOffset.Now;
            user.CopyPropertiesFrom(saved);
            Assert.Equal("ann", user.NickName);
            Assert.Equal("Rome", user.City);
            // The snapshot held no AvatarDate, and restoring turns the date set above back to
            // null, so null values are copied too, not skipped; City comes back the same way after
            // being cleared.
            Assert.Null(user.AvatarDate);
            Assert.Equal("http://chat/", user.ChatServerUrl);

            var group = new GroupInfo { GroupId = Guid.NewGuid() };
            var existing = new RoomInfo { DestinationId = group.GroupId, IsGroup = true, Name = "Old", GroupInfo = new GroupInfo() };
            var fetched = new RoomInfo { DestinationId = group.GroupId, IsGroup = true, Name = "New", ClientPin = "1234", GroupInfo = group };
            // Merging a fetched room into an existing one replaces the nested GroupInfo by
            // reference, which Assert.Same checks, instead of copying its fields into the old
            // object.
            existing.CopyPropertiesFrom(fetched);
            Assert.Equal("New", existing.Name);
            Assert.Equal("1234", existing.ClientPin);
            Assert.Same(group, existing.GroupInfo);
        }

        [Fact]
        public void GetAbsolutePath_ExpandsTheTempAndAppFolders()
        {
            Assert.Equal(Path.GetFullPath(Path.Combine(Path.GetTempPath(), "a.png")), FileUtils.GetAbsolutePath("{Temp}/a.png"));
            Assert.Equal(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailTemplate", "en.InviteText.txt")),
                FileUtils.GetAbsolutePath("{AppFolder}/MailTemplate/en.InviteText.txt"));
            // This check needs MailTemplate/en.InviteText.txt to be present under the test run's
            // base directory.
            Assert.True(File.Exists(FileUtils.GetAbsolutePath("{AppFolder}/MailTemplate/en.InviteText.txt")));
        }

        [Fact]
        public void Settings_SurviveASaveAndAReload()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            try
            {
                // The file path is new, so the first ApplicationManager starts from the
                // OwnerCustomizations defaults.
                var settings = new ApplicationManager(path);
                Assert.Equal(OwnerCustomizations.Default.RmsServerUrl, settings.RmsServerUrl);
                string changed = null;
                settings.PropertyChanged += (s, e) => changed = e.PropertyName;
                settings.UseCorporateServer = true;
                settings.RmsServerUrl = "http://corporate.example/";
                settings.DisableWebCam = true;
                settings.RmsUserName = "ann@example.com";
                settings.RmsUserPassword = "secret";
                // Only the last property name raised is kept, so this assertion proves that the
                // password setter raised PropertyChanged.
                Assert.Equal(nameof(ApplicationManager.RmsUserPassword), changed);

                var reloaded = new ApplicationManager(path);
                Assert.True(reloaded.UseCorporateServer);
                Assert.Equal("http://corporate.example/", reloaded.RmsServerUrl);
                Assert.True(reloaded.DisableWebCam);
                Assert.Equal("ann@example.com", reloaded.RmsUserName);
                // The password was set but comes back null after a reload, so the settings file
                // does not restore it, while it does restore the other four values.
                Assert.Null(reloaded.RmsUserPassword);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
