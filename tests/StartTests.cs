/*
 * Verifies that hosting a game runs the plugin's startup: the bound config holds the expected
 * values, a player log file exists, a migration copy is logged, and Harmony patches and guards are
 * installed.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using static SimpleLobby.Tests.Game;

namespace SimpleLobby.Tests
{
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so Host runs before each fact.
        /// </summary>
        public StartTests() => Host();

        [Fact]
        public void A1_Awake_binds_the_config_imports_simplesell_and_installs_the_guards()
        {
            string cfg = AwakeConfig;
            Assert.Contains("HostChatLimit = 120", cfg);
            Assert.Contains("76561190000000666|Mallory", cfg);
            Assert.Contains("WhitelistedCommands = stock, time, overtime, buy, credits", cfg);
            Assert.Contains("AllowLateJoin = false", cfg);
            Assert.True(File.Exists(Path.Combine(ConfigDir, "SimpleLobby.playerlog.txt")));
            Assert.True(Logged("[Migration] copied"));
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "SetDoorsClosedServerRpc");
            Assert.True(Logged("guard(s) installed"));
        }
    }
}
