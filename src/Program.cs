/*
 * Sets up a registry key from a JSON description and gives broad user groups read and write access
 * to it. Main first tries to move a legacy HKLM key into the target key, and it stops if that
 * succeeds or if the target key already exists. Otherwise it reads a JSON file given as the only
 * argument, or falls back to a built-in default. It turns that JSON into RegistryKeyStructure
 * records, creates each subkey under its hive, applies access rules and writes the values through
 * SetRegKeyValues. Any exception inside that try block is written to standard error, and the exit
 * code becomes 1.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text;

namespace EditRegistKey
{
    class Program
    {
        /// <summary>
        /// Built-in description used when no file content is supplied: one HKLM entry with four
        /// values. All four are quoted JSON strings, so they are written as string values, and the
        /// {GUID} placeholder becomes a fresh GUID when first written.
        /// </summary>
        const string DEFAULT_REGISTRY_VALUES = "[{\r\n\t\"RootKey\": \"HKEY_LOCAL_MACHINE\",\r\n\t\"SubKeyPath\": \"SOFTWARE\\\\Valvivik\\\\p4login\",\r\n\t\"Values\": [\r\n\t\t{\t\"Key\": \"ProxyFQDN\",\t\t\t\"Value\": \"\"\t\t\t\t\t\t\t\t\t\t},\r\n\t\t{\t\"Key\": \"ProxyPort\",\t\t\t\"Value\": \"\"\t\t\t\t\t\t\t\t\t\t},\r\n\t\t{\t\"Key\": \"Seed\",\t\t\t\t\"Value\": \"{GUID}\"\t\t\t\t\t\t\t\t},\r\n\t\t{\t\"Key\": \"ConsoleMode\",\t\t\"Value\": \"1\"    \t\t\t\t\t\t\t\t},\r\n\t]\r\n}]";

        /// <summary>
        /// Only the string form is checked, so a value without the placeholder comes back as the
        /// same object. Every {GUID} in the text is replaced by one single new GUID, so
        /// "{GUID}-{GUID}" gets the same GUID twice.
        /// </summary>
        static object replaceSpecialStr(object value)
        {
            if (value.ToString().Contains("{GUID}"))
            {
                value = value.ToString().Replace("{GUID}", Guid.NewGuid().ToString());
            }
            return value;
        }

        static void SetRegKeyValues(RegistryKey regKey, RegistryKeyStructure regKeyStrc)
        {
            foreach (KeyValue keyValue in regKeyStrc.Values)
            {
                // An entry holding {GUID} is skipped when that name already has a value, so a
                // generated seed survives reruns while other values are overwritten.
                if (keyValue.Value.ToString().Contains("{GUID}") && regKey.GetValue(keyValue.Key) != null) continue;
                object value = replaceSpecialStr(keyValue.Value);
                // Json.NET hands unquoted JSON integers over as long. Narrowing to int makes
                // SetValue store a DWORD, and a number outside the int range makes int.Parse
                // throw, which Main's catch reports.
                if (value is int || value is long)
                {
                    regKey.SetValue(keyValue.Key, int.Parse(value.ToString()));
                }
                else
                {
                    regKey.SetValue(keyValue.Key, value);
                }
            }
        }

        /// <summary>
        /// Returns true only when the legacy key existed and was moved. Main then exits without
        /// applying any JSON, so the copied values take the place of the defaults.
        /// </summary>
        static bool replacePassClipToP4login()
        {
            var ret = false;
            // PassClipがインストールされているか判定
            using (var PassClipKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valvivik\PassClip"))
            {
                if (PassClipKey == null)
                {
                    return ret;
                }
                using (var RegKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valvivik\p4login"))
                {
                    //実行はSYSTEMユーザー、アクセスはログオン中のユーザーで実装されているため、
                    //アクセス制御でEveryoneのアクセス権を有効化する。
                    RegistrySecurity rs = new RegistrySecurity();
                    rs.AddAccessRule(new RegistryAccessRule(
                        "Everyone",
                        RegistryRights.ReadKey | RegistryRights.WriteKey,
                        InheritanceFlags.None,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    RegKey.SetAccessControl(rs);
                    // PassClipの値をp4loginにコピー
                    foreach (var valueKeyName in PassClipKey.GetValueNames())
                    {
                        // Values are copied as their ToString text, so a numeric value from the
                        // old key arrives as a string value.
                        RegKey.SetValue(valueKeyName, PassClipKey.GetValue(valueKeyName).ToString());
                    }
                    // PassClipのサブキーの値をp4loginにコピー
                    foreach (var subKeyName in PassClipKey.GetSubKeyNames())
                    {
                        // Copies one level only: each direct subkey of the old key and the values
                        // it holds.
                        using (var regSubKey = RegKey.CreateSubKey(subKeyName))
                        {
                            using (var passClipSubKey = PassClipKey.OpenSubKey(subKeyName))
                            {
                                foreach (var valueKeyName in passClipSubKey.GetValueNames())
                                {
                                    regSubKey.SetValue(valueKeyName, passClipSubKey.GetValue(valueKeyName).ToString());
                                }
                            }
                        }
                    }

                    // PassClipの古い設定を削除
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Valvivik\PassClip");
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks only that the key exists. A present target key means setup already ran, so Main
        /// writes nothing, even when a JSON file is given.
        /// </summary>
        static bool checkP4loginExist()
        {
            using (var RegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valvivik\p4login"))
            {
                if (RegKey != null)
                {
                    RegKey.Close();
                    return true;
                }
            }
            return false;
        }

        static void Main(string[] args)
        {
            // Runs before the try block, so a failure during the move is not turned into the error
            // message and exit code 1.
            if (replacePassClipToP4login()) return;
            if (checkP4loginExist()) return;
            try
            {

                var accessRuleAuthentuser = new RegistrySecurity();
                var accessRuleUsers = new RegistrySecurity();
                var accessRuleEveryone = new RegistrySecurity();

                // Each security object carries a single allow rule for read and write on the key
                // itself, with no inheritance to subkeys.
                accessRuleAuthentuser.AddAccessRule(new RegistryAccessRule(
                    "Authenticated Users",
                    RegistryRights.ReadKey | RegistryRights.WriteKey,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                accessRuleUsers.AddAccessRule(new RegistryAccessRule(
                    "Users",
                    RegistryRights.ReadKey | RegistryRights.WriteKey,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                accessRuleEveryone.AddAccessRule(new RegistryAccessRule(
                    "Everyone",
                    RegistryRights.ReadKey | RegistryRights.WriteKey,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                string allJsonRegistryKeyStructure = string.Empty;
                // Exactly one argument is taken as the path of a Shift_JIS encoded JSON file. With
                // no arguments or several, the default is used.
                if (args.Length == 1)
                {
                    // 引数に、JSONファイルのパスが指定されている場合、
                    // ファイルを読み込んでJSON文字列を取得する
                    using (var sr = new StreamReader(args[0], Encoding.GetEncoding("Shift_JIS")))
                    {
                        allJsonRegistryKeyStructure = sr.ReadToEnd();
                    }
                }
                // Also applies when the given file is empty.
                if (allJsonRegistryKeyStructure.Length == 0)
                {
                    // 引数が無い場合は、デフォルトの設定値を反映 
                    allJsonRegistryKeyStructure = DEFAULT_REGISTRY_VALUES;
                }

                // JSON文字列をレジストリに登録するように,構造化する
                var registryKeyStructures = JsonConvert.DeserializeObject<IEnumerable<RegistryKeyStructure>>(allJsonRegistryKeyStructure);

                // Entries are handled one after another. Keys written before a failing entry stay
                // in place, since nothing is rolled back.
                foreach (var regKeyStructure in registryKeyStructures)
                {
                    switch (regKeyStructure.RootKey)
                    {
                        case RootKey.HKEY_CLASSES_ROOT:
                            using (var regKey = Registry.ClassesRoot.CreateSubKey(regKeyStructure.SubKeyPath))
                            {
                                // Hives other than the machine hive get the Users and
                                // Authenticated Users security objects, one call each, before the
                                // values are written.
                                regKey.SetAccessControl(accessRuleAuthentuser);
                                regKey.SetAccessControl(accessRuleUsers);
                                SetRegKeyValues(regKey, regKeyStructure);
                            }
                            break;

                        case RootKey.HKEY_CURRENT_CONFIG:
                            using (var regKey = Registry.CurrentConfig.CreateSubKey(regKeyStructure.SubKeyPath))
                            {
                                regKey.SetAccessControl(accessRuleUsers);
                                regKey.SetAccessControl(accessRuleAuthentuser);
                                SetRegKeyValues(regKey, regKeyStructure);
                            }
                            break;

                        case RootKey.HKEY_CURRENT_USER:
                            using (var regKey = Registry.CurrentUser.CreateSubKey(regKeyStructure.SubKeyPath))
                            {
                                regKey.SetAccessControl(accessRuleUsers);
                                regKey.SetAccessControl(accessRuleAuthentuser);
                                SetRegKeyValues(regKey, regKeyStructure);
                            }
                            break;

                        case RootKey.HKEY_LOCAL_MACHINE:
                            using (var regKey = Registry.LocalMachine.CreateSubKey(regKeyStructure.SubKeyPath))
                            {
                                // The machine hive gets the Everyone rule instead, the same rule
                                // the move from the legacy key applies.
                                regKey.SetAccessControl(accessRuleEveryone);
                                SetRegKeyValues(regKey, regKeyStructure);
                            }
                            break;

                        case RootKey.HKEY_USERS:
                            using (var regKey = Registry.Users.CreateSubKey(regKeyStructure.SubKeyPath))
                            {
                                regKey.SetAccessControl(accessRuleUsers);
                                regKey.SetAccessControl(accessRuleAuthentuser);
                                SetRegKeyValues(regKey, regKeyStructure);
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // A missing file, bad JSON, denied access or int overflow all end here, with the
                // message on standard error and exit code 1.
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }
    }

    /// <summary>
    /// One named registry value. Value keeps whatever type Json.NET produced, and that type decides
    /// how SetRegKeyValues stores it.
    /// </summary>
    public class KeyValue
    {
        public string Key { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// One JSON entry: the hive, the subkey path created under it, and the values to write there.
    /// </summary>
    public class RegistryKeyStructure
    {
        public RootKey RootKey { get; set; }

        public string SubKeyPath { get; set; }

        public IEnumerable<KeyValue> Values { get; set; }
    }

    /// <summary>
    /// Hive selector read from JSON. Main's switch maps each member to the matching Registry root.
    /// </summary>
    public enum RootKey
    {
        HKEY_CLASSES_ROOT,
        HKEY_CURRENT_USER,
        HKEY_LOCAL_MACHINE,
        HKEY_USERS,
        HKEY_CURRENT_CONFIG
    }

}
