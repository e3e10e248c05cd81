/*
 * Reads and writes values under the tool's own key, HKEY_CURRENT_USER\Software\<AppName>; a subKey
 * names a key below it, and "" is the tool's key itself.
 */
using Microsoft.Win32;

namespace VelvoVo
{
    internal static class CRegistry
    {
        private static string KeyPath(string subKey) => "Software\\" + MainWindow.AppName + (subKey == "" ? "" : "\\" + subKey);

        public static void SetKeyValue(string subKey, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath(subKey)))
            {
                key.SetValue(name, value, kind);
            }
        }

        public static bool IsKeyExist(string subKey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(subKey)))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Removes every value and every key below the given key; the key itself stays.
        /// </summary>
        public static void DeleteAllKey(string subKey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(subKey), true))
            {
                foreach (string name in key.GetValueNames())
                    key.DeleteValue(name);
                foreach (string name in key.GetSubKeyNames())
                    key.DeleteSubKeyTree(name);
            }
        }
    }
}
