using System.Globalization;
using System.IO;
using System.Linq;
using Service_Manager;
using WPFLocalizeExtension.Engine;
using Xunit;
using static Tests.RunningService;

namespace Tests
{
    public class ControlPanelTests
    {
        static AuthenticationHandler FreshHandler()
        {
            File.Delete(Database);
            return new AuthenticationHandler();
        }

        /// <summary>dsync.s3db holds a hash that the service accepts the password for, not the password.</summary>
        static void AssertStoredAs(string password, string stored)
        {
            var verify = typeof(Untitled.Service1).Assembly.GetType("Untitled.PasswordHash").GetMethod("Verify");
            Assert.NotEqual(password, stored);
            Assert.True((bool)verify.Invoke(null, new object[] { password, stored }));
        }

        [Fact]
        public void PasswordsAreSetOnceThenChanged()
        {
            var handler = FreshHandler();
            Assert.True(handler.setAdminPassword("one"));
            Assert.False(handler.setAdminPassword("two"));
            Assert.True(handler.ChangeAdminPassword("three"));
            AssertStoredAs("three", handler.getAdminPassword());
            Assert.True(handler.setUserPassword("one"));
            Assert.False(handler.setUserPassword("two"));
            Assert.True(handler.ChangeUserPassword("three"));
            AssertStoredAs("three", handler.getUserPassword());
        }

        [Fact]
        public void RegisteredDevicesAreBlockedAndAllowed()
        {
            var handler = FreshHandler();
            Assert.Equal("No Device Registered", handler.getRegisteredDevices().Single().SerialNumber);
            new Untitled.AuthenticationHandler().RegisterDevice("SERIAL1", 1);
            Assert.True(handler.BlockDevice("SERIAL1"));
            Assert.False(handler.getRegisteredDevices().Single().IsAllowed);
            Assert.True(handler.AllowDevice("SERIAL1"));
            var device = handler.getRegisteredDevices().Single();
            Assert.Equal("SERIAL1", device.SerialNumber);
            Assert.True(device.IsAllowed);
        }

        [Fact]
        public void UserPasswordSignsInADeviceThatTheControlPanelCanBlock()
        {
            using (new RunningService())
            {
                var handler = new AuthenticationHandler();
                handler.setAdminPassword("master");
                handler.setUserPassword("user");
                Assert.Equal("true\r\n", SignIn("SERIAL2", "user"));
                var device = handler.getRegisteredDevices().Single();
                Assert.True(device.IsAllowed);
                Assert.False(device.IsAdmin);
                Assert.True(handler.BlockDevice("SERIAL2"));
                using (var socket = Connect(8002))
                {
                    Send(socket, "SERIAL2;Phone");
                    Assert.Equal("-2\r\nfalse\r\n", ReadUntil(socket, "false\r\n"));
                }
            }
        }

        [Fact]
        public void LogShowsWhatTheServiceLoggedAndIsDeletedWhileItRuns()
        {
            using (new RunningService())
            {
                var log = new LogFileHandler();
                Assert.Contains("Server Is Running", log.ReadLogFile());
                Assert.Equal("done", log.DeleteLogFile());
                Assert.False(File.Exists(Log));
                using (var socket = Connect(8002))
                {
                    Send(socket, "SERIAL1;Phone");
                    ReadUntil(socket, "\r\n");
                }
                Assert.Contains("Authenticating Client", log.ReadLogFile());
            }
        }

        [Fact]
        public void EveryUIStringComesFromTheStringsResource()
        {
            LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo("en");
            Assert.Equal("Service Controller", Utils.GetUIString("Service_Controller"));
            foreach (var key in new[] { "Running", "NotRunning", "Stopped", "Fialed_To_stop", "No_Master_Password", "Found_Master_password",
                "Device_Allowed", "Failed_To_Allow", "Device_Blocked", "Failed_To_Block", "Clear_Logfile", "Add_Firewall_Exception", "Failed_To_Find" })
                Assert.NotNull(Utils.GetUIString(key));
        }
    }
}
