using Microsoft.Win32;

namespace Utility.ModifyRegistry
{
    /// <summary>
    /// Settings store in the registry: values under HKEY_CURRENT_USER\SOFTWARE\{App.AppName}
    /// (Mono keeps the registry in the user's profile on Linux).
    /// </summary>
    public class ModifyRegistry
    {
        public RegistryKey BaseRegistryKey = Registry.CurrentUser;
        public string SubKey = "SOFTWARE\\" + Ev.App.AppName;

        /// <summary>Returns the value of the key, or null when it is not stored.</summary>
        public string Read(string KeyName)
        {
            using RegistryKey sk = BaseRegistryKey.OpenSubKey(SubKey);
            return sk?.GetValue(KeyName)?.ToString();
        }

        public void Write(string KeyName, string Value)
        {
            using RegistryKey sk = BaseRegistryKey.CreateSubKey(SubKey);
            sk.SetValue(KeyName, Value);
        }
    }
}
