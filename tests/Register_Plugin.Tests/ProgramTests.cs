/*
 * Runs the Register_Plugin program's Main in-process against a file-backed vCenter, then checks
 * what it printed and which extensions it left behind. Each test works on its own temporary copy
 * of the localhost.xml fixture, found through VCENTER_DIR, which the stub VimService reads at
 * login and rewrites after each extension change. Run captures console output, and Extensions
 * reads the saved file back to see the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Vim25Api;
using Xunit;

namespace RegisterPlugin.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory and
        /// state file.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly string state;

        public ProgramTests()
        {
            state = Path.Combine(dir, "localhost.xml");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "localhost.xml"), state);
            // This must be set before any Run, since Login resolves the file from this
            // process-wide variable at each call.
            Environment.SetEnvironmentVariable("VCENTER_DIR", dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The manager reference _this is ignored here: every change goes to the one VCenter read
        /// at Login and is written back to its file at once by Save, unlike vSphere, where the
        /// change goes to the extension manager that is passed in.
        /// </summary>
        private static string Run(string password, params string[] args)
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Main is found by reflection as a non-public static method, and every call passes
            // host, user and password first.
            MethodInfo main = Assembly.Load("Register_Plugin").GetType("RegisterPlugin.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            main.Invoke(null, new object[] { new[] { "localhost", "administrator@vsphere.local", password }.Concat(args).ToArray() });
            return output.ToString();
        }

        private Extension[] Extensions()
        {
            using (FileStream file = File.OpenRead(state))
            {
                return ((VCenter)new XmlSerializer(typeof(VCenter)).Deserialize(file)).extensionList;
            }
        }

        [Fact]
        public void ReportPrintsVersionOrLoginError()
        {
            Assert.Equal("Qmsg:vcenter_version6.7.3" + Environment.NewLine, Run("VMware1!"));
            Assert.StartsWith("Qmsg:error_msg", Run("wrong"));
        }

        [Fact]
        public void RegisterUpdatesThenUnregisterRemoves()
        {
            Run("VMware1!", "pluginhost", "AA:BB", "1.0.0", "6.5", "7.0");
            // The second run uses the same key, so the test expects an update in place: one
            // extension, carrying the second run's version and host.
            Run("VMware1!", "otherhost", "AA:BB", "2.0.0", "6.5", "7.0");
            Extension extension = Assert.Single(Extensions());
            Assert.Equal("2.0.0", extension.version);
            Assert.Equal("https://otherhost:11168/cyvemex_bundle", extension.client[0].url);
            // With no plugin arguments, the program is expected to unregister the extension.
            Run("VMware1!");
            Assert.Empty(Extensions());
        }

        [Fact]
        public void NothingRegisteredOnVcsa()
        {
            // Swapping the win32-x64 text for linux-x64 makes the fixture look like a non-Windows
            // vCenter, which should block registration.
            File.WriteAllText(state, File.ReadAllText(state).Replace("win32-x64", "linux-x64"));
            Assert.StartsWith("This is VCSA", Run("VMware1!", "pluginhost", "AA:BB", "1.0.0", "6.5", "7.0"));
            Assert.Empty(Extensions());
        }

        [Theory]
        [InlineData("6.7.4", "7.0", false)]
        [InlineData("6.0", "6.7.2", false)]
        [InlineData("", "7.0", false)]
        [InlineData("six", "7.0", false)]
        [InlineData("6.7.3", "6.7.3", true)]
        public void RegistersOnlyWithinVersionBounds(string min, string max, bool registered)
        {
            Run("VMware1!", "pluginhost", "AA:BB", "1.0.0", min, max);
            Assert.Equal(registered, Extensions().Length == 1);
        }
    }
}
