/*
 * Runs the program's entry point in-process against Mono's registry and checks what it leaves
 * there. The static constructor points Mono at a fresh temporary registry folder, and every test
 * starts from Reset, which empties the four hives and the recorded access-control map. Run reaches
 * Main by reflection, and SettingsFile writes a Shift_JIS JSON file whose path becomes the only
 * argument. Assertions read keys back and, through AssertEveryoneMayReadAndWrite, the security
 * recorded under a key's name.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using Xunit;

namespace EditRegistKey.Tests
{
    // One class, so the tests share Mono's registry one after another.
    public class ProgramTests
    {
        const string NewKey = @"SOFTWARE\Valvivik\p4login";
        const string OldKey = @"SOFTWARE\Valvivik\PassClip";
        static readonly RegistryKey[] Hives;

        static ProgramTests()
        {
            // Mono reads this at the first registry access: keep HKLM, HKCR, HKU and HKCC in a fresh folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // Assigned only after the variable is set, so the first registry access already sees
            // the new folder.
            Hives = new[] { Registry.LocalMachine, Registry.ClassesRoot, Registry.Users, Registry.CurrentConfig };
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from an emptied
        /// registry.
        /// </summary>
        public ProgramTests()
        {
            Reset();
        }

        static void Reset()
        {
            foreach (var hive in Hives)
                foreach (var name in hive.GetSubKeyNames())
                    hive.DeleteSubKeyTree(name);
            // Without this, a security recorded by an earlier run could satisfy a later assertion.
            RegistryAccessControl.SetSecurities.Clear();
        }

        static void Run(params string[] args)
        {
            // Main is non-public and static, so plain BindingFlags would not find it; the args
            // array is wrapped in object[] so it reaches Main as one string[] parameter rather
            // than as separate arguments.
            typeof(KeyValue).Assembly.GetType("EditRegistKey.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args });
        }

        static string SettingsFile(string json)
        {
            var path = Path.GetTempFileName();
            // Writing Shift_JIS lets the Japanese value below check that the file is read back in
            // that encoding.
            File.WriteAllText(path, json, Encoding.GetEncoding("Shift_JIS"));
            return path;
        }

        // Everyone may read and write the key, but not take it over.
        static void AssertEveryoneMayReadAndWrite(RegistryKey key)
        {
            // Single throws when zero or several rules were recorded, so the key must carry
            // exactly one rule.
            var rule = RegistryAccessControl.SetSecurities[key.Name].Rules.Single();
            Assert.Equal("Everyone", rule.IdentityReference.Value);
            Assert.Equal(RegistryRights.ReadKey | RegistryRights.WriteKey, rule.RegistryRights);
        }

        [Fact]
        public void NoArgumentWritesTheDefaultKey()
        {
            Run();

            using (var key = Registry.LocalMachine.OpenSubKey(NewKey))
            {
                Assert.Equal("", key.GetValue("ProxyFQDN"));
                Assert.Equal("", key.GetValue("ProxyPort"));
                Assert.Equal("1", key.GetValue("ConsoleMode"));
                Assert.True(Guid.TryParse((string)key.GetValue("Seed"), out _));
                AssertEveryoneMayReadAndWrite(key);
            }
        }

        [Fact]
        public void SettingsFileWritesEachEntryUnderItsRoot()
        {
            using (var key = Registry.Users.CreateSubKey(@"Test\App"))
                key.SetValue("Kept", "old");

            Run(SettingsFile(@"[
                { ""RootKey"": ""HKEY_USERS"", ""SubKeyPath"": ""Test\\App"", ""Values"": [
                    { ""Key"": ""Name"", ""Value"": ""日本語"" },
                    { ""Key"": ""Count"", ""Value"": 42 },
                    { ""Key"": ""Id"", ""Value"": ""{GUID}"" },
                    { ""Key"": ""Kept"", ""Value"": ""{GUID}"" } ] },
                { ""RootKey"": 4, ""SubKeyPath"": ""Conf"", ""Values"": [ { ""Key"": ""A"", ""Value"": ""x"" } ] } ]"));

            using (var key = Registry.Users.OpenSubKey(@"Test\App"))
            {
                Assert.Equal("日本語", key.GetValue("Name"));
                // The JSON number is expected back as an int, not a string.
                Assert.Equal(42, key.GetValue("Count"));
                Assert.True(Guid.TryParse((string)key.GetValue("Id"), out _));
                // Kept already existed with "old", so its {GUID} entry must not overwrite it.
                Assert.Equal("old", key.GetValue("Kept"));
            }
            using (var key = Registry.CurrentConfig.OpenSubKey("Conf"))
                Assert.Equal("x", key.GetValue("A"));
        }

        [Fact]
        public void OlderKeyIsMovedIntoTheNewKey()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(OldKey))
            {
                key.SetValue("ProxyFQDN", "proxy.local");
                key.SetValue("Port", 8080);
                using (var sub = key.CreateSubKey("Sub"))
                    sub.SetValue("V", "w");
            }

            Run();

            Assert.Null(Registry.LocalMachine.OpenSubKey(OldKey));
            using (var key = Registry.LocalMachine.OpenSubKey(NewKey))
            {
                Assert.Equal("proxy.local", key.GetValue("ProxyFQDN"));
                // Port was stored as the int 8080 and is expected back as the string "8080" after
                // the move.
                Assert.Equal("8080", key.GetValue("Port"));
                // A moved key gets no Seed, unlike a freshly written default key.
                Assert.Null(key.GetValue("Seed"));
                AssertEveryoneMayReadAndWrite(key);
                using (var sub = key.OpenSubKey("Sub"))
                    Assert.Equal("w", sub.GetValue("V"));
            }
        }

        [Fact]
        public void SettingsAreAppliedOnlyWhereTheyShould()
        {
            // The new key already exists: a given settings file is not applied.
            Registry.LocalMachine.CreateSubKey(NewKey).Close();
            Run(SettingsFile(@"[{ ""RootKey"": ""HKEY_USERS"", ""SubKeyPath"": ""Skipped"", ""Values"": [] }]"));
            Assert.Null(Registry.Users.OpenSubKey("Skipped"));

            // An empty settings file means the defaults.
            Reset();
            Run(SettingsFile(""));
            using (var key = Registry.LocalMachine.OpenSubKey(NewKey))
                Assert.Equal("1", key.GetValue("ConsoleMode"));

            // Malformed JSON: Main returns without an exception and writes nothing.
            Reset();
            Run(SettingsFile("[{ \"RootKey\": "));
            // Every hive must be left with no subkeys at all.
            Assert.All(Hives, hive => Assert.Empty(hive.GetSubKeyNames()));
        }
    }
}
