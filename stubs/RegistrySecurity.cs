// Stand-in for Windows registry access control, which Mono lacks.
// Compiled only when building off Windows (see src/EditRegistKey.csproj);
// on Windows the real RegistrySecurity and RegistryKey.SetAccessControl are used.
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace System.Security.AccessControl
{
    public sealed class RegistrySecurity
    {
        public List<RegistryAccessRule> Rules { get; } = new List<RegistryAccessRule>();

        public void AddAccessRule(RegistryAccessRule rule)
        {
            Rules.Add(rule);
        }
    }

    public static class RegistryAccessControl
    {
        // The security last set on each key, by key name.
        public static readonly Dictionary<string, RegistrySecurity> SetSecurities =
            new Dictionary<string, RegistrySecurity>(StringComparer.OrdinalIgnoreCase);

        public static void SetAccessControl(this RegistryKey key, RegistrySecurity registrySecurity)
        {
            SetSecurities[key.Name] = registrySecurity;
        }
    }
}
