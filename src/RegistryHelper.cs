/*
 * Reads, writes and deletes Windows registry values and keys through static helpers that take a
 * root key, such as Registry.LocalMachine, plus a subkey path. Reads go through GetValue, which
 * tries the root as given and then falls back to the explicit 64-bit and 32-bit registry views in
 * that order. Writes and deletes act on the root as given only. The typed getters convert whatever
 * object comes back. The typed setters funnel into SetValue, where a null value means delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace FirebaseMessagingHelper
{
    public class RegistryHelper
    {

        /// <summary>
        /// Log tag passed to Log.d and Log.e by DeleteKey, DeleteKeyValue, GetSubKeys and
        /// GetValueNames.
        /// </summary>
        private const string TAG = "RegistryHelper";

        // This code reads/writes registry subKey64 and subKey32 properly on x86 and x64 systems

        private static object GetValue(RegistryKey root, string sKeyName, string sValueName, object oDefault = null)
        {
            // Starts at oDefault, so if the subkey cannot be opened under root the caller's
            // default stands; the 64-bit and 32-bit fallbacks below only run while the result is
            // null.
            object result = oDefault;

            using (RegistryKey rk = root.OpenSubKey(sKeyName))
            {
                if (rk != null)
                {
                    // RegistryKey.GetValue returns null when the value name does not exist in this
                    // key, which lets the view fallbacks run.
                    result = rk.GetValue(sValueName);
                    rk.Close();
                    rk.Dispose();
                }
            }
            if (result == null)
            {
                // The fallbacks are called without a default, so a miss comes back as null and
                // moves on to the next view instead of stopping early.
                result = RegistryHelper.GetValue64(root, sKeyName, sValueName);
            }
            if (result == null)
            {
                result = RegistryHelper.GetValue32(root, sKeyName, sValueName);
            }
            if (result == null)
            {
                // The caller's default is restored only after the root, the 64-bit view and the
                // 32-bit view all came back empty.
                result = oDefault;
            }

            return result;
        }

        /// <summary>
        /// Opens the hive of root in the 64-bit view through GetKey64, then the subkey under it; a
        /// fresh base key is opened and disposed on every call.
        /// </summary>
        private static object GetValue64(RegistryKey root, string sKeyName, string sValueName, object oDefault = null)
        {
            object result = oDefault;
            using (RegistryKey rk = RegistryHelper.GetKey64(root))
            {
                using (RegistryKey rk2 = rk.OpenSubKey(sKeyName))
                {
                    if (rk2 != null)
                    {
                        // When called from GetValue the default here is null, so a missing value
                        // yields null.
                        result = rk2.GetValue(sValueName, oDefault);
                        rk2.Close();
                        rk2.Dispose();
                    }
                }
                rk.Close();
                rk.Dispose();
            }
            return result;
        }

        private static object GetValue32(RegistryKey root, string sKeyName, string sValueName, object oDefault = null)
        {
            object result = oDefault;
            using (RegistryKey rk = RegistryHelper.GetKey32(root))
            {
                using (RegistryKey rk2 = rk.OpenSubKey(sKeyName))
                {
                    if (rk2 != null)
                    {
                        result = rk2.GetValue(sValueName, oDefault);
                        rk2.Close();
                        rk2.Dispose();
                    }
                }
                rk.Close();
                rk.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Maps root by reference equality to one of six well-known hives and opens that hive in
        /// the 64-bit view; any other key, such as an already opened subkey, yields null.
        /// </summary>
        private static RegistryKey GetKey64(RegistryKey root)
        {
            RegistryKey result = null;

            if (root == Registry.ClassesRoot)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
            }
            else if (root == Registry.CurrentConfig)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, RegistryView.Registry64);
            }
            else if (root == Registry.CurrentUser)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }
            else if (root == Registry.LocalMachine)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else if (root == Registry.PerformanceData)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.PerformanceData, RegistryView.Registry64);
            }
            else if (root == Registry.Users)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            }

            return result;
        }

        /// <summary>
        /// Same mapping as GetKey64, but opens the 32-bit view, which 32-bit processes see by
        /// default on 64-bit Windows.
        /// </summary>
        private static RegistryKey GetKey32(RegistryKey root)
        {
            RegistryKey result = null;

            if (root == Registry.ClassesRoot)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            }
            else if (root == Registry.CurrentConfig)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, RegistryView.Registry32);
            }
            else if (root == Registry.CurrentUser)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }
            else if (root == Registry.LocalMachine)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            else if (root == Registry.PerformanceData)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.PerformanceData, RegistryView.Registry32);
            }
            else if (root == Registry.Users)
            {
                result = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry32);
            }

            return result;
        }

        // stores Int64's that fit in 32 bits as dwords and larger ones as qwords; a null value deletes it
        private static void SetValue(RegistryKey root, string sKeyName, string sValueName, object oValue)
        {
            // SetString and both SetStrings overloads reach this branch with null, the latter for
            // empty inputs too, so the value is removed rather than written.
            if (oValue == null)
            {
                RegistryHelper.DeleteKeyValue(root, sKeyName, sValueName);
                return;
            }

            // this won't create values for an entire subKey tree
            RegistryKey rk = root.OpenSubKey(sKeyName, true);
            // The subkey is opened writable first, and CreateSubKey is used only when it is
            // missing; writes use root as given, not the explicit views that reads fall back to.
            if (rk == null)
            {
                rk = root.CreateSubKey(sKeyName);
            }
            if (rk != null)
            {
                // The finally closes the key even when SetValue throws, and the exception still
                // reaches the caller.
                try
                {
                    // Example: 5L lies within Int32 range and is written as a DWORD, while
                    // 5000000000L exceeds Int32.MaxValue (2147483647) and goes to the QWORD branch
                    // below.
                    if ((oValue is int) || ((oValue is long) && ((long)oValue >= Int32.MinValue) && ((long)oValue <= Int32.MaxValue)))
                    {
                        rk.SetValue(sValueName, oValue, RegistryValueKind.DWord);  // store int64 that fits as dwords
                    }
                    else if (oValue is long)
                    {
                        rk.SetValue(sValueName, oValue, RegistryValueKind.QWord);
                    }
                    else
                    {
                        // Other types get the kind RegistryKey infers: string as REG_SZ, string[]
                        // as REG_MULTI_SZ, byte[] as REG_BINARY.
                        rk.SetValue(sValueName, oValue);
                    }
                }
                finally
                {
                    rk.Close();
                    rk.Dispose();
                }
            }
        }

        public static string GetString(RegistryKey root, string sKeyName, string sValueName, string sDefault = null)
        {
            // The as-cast yields null for any non-string value that was found, such as a DWORD,
            // even when a default was given.
            return GetValue(root, sKeyName, sValueName, sDefault) as string;
        }

        public static long GetLong(RegistryKey root, string sKeyName, string sValueName, long lDefault = 0)
        {

            // lDefault is boxed as a long, so a miss comes back through the first branch below as
            // the default itself.
            object oValue = GetValue(root, sKeyName, sValueName, lDefault);

            long lResult = lDefault;
            if (oValue != null)
            {
                // this could be converted from a string, too, in case it was updated externally
                if (oValue is long)
                {
                    lResult = (long)oValue;
                }
                else if (oValue is int)
                {
                    // DWORD values come back as int and are widened to long here.
                    lResult = (int)oValue;
                }
                else
                {
                    // Other kinds, such as strings, are parsed from ToString, so "42" gives 42; a
                    // failed parse such as "abc" falls back to lDefault.
                    if (!long.TryParse(oValue.ToString(), out lResult))
                    {
                        lResult = lDefault;
                    }
                }
            }

            return lResult;
        }

        public static Int32 GetInt(RegistryKey root, string sKeyName, string sValueName, Int32 iDefault = 0)
        {

            // Follows the same rules as GetLong, but for Int32.
            object oValue = GetValue(root, sKeyName, sValueName, iDefault);

            Int32 iResult = iDefault;
            if (oValue != null)
            {
                if (oValue is long)
                {
                    // A QWORD is narrowed by cast; in the default unchecked context only the low
                    // 32 bits are kept, so 4294967297 becomes 1.
                    iResult = (int)(long)oValue;
                }
                else if (oValue is Int32)
                {
                    iResult = (int)oValue;
                }
                else
                {
                    // Strings are parsed as in GetLong, and a failed parse restores iDefault.
                    if (!int.TryParse(oValue.ToString(), out iResult))
                    {
                        iResult = iDefault;
                    }
                }
            }

            return iResult;
        }

        public static byte[] GetBinary(RegistryKey root, string sKeyName, string sValueName, byte[] cbDefault = null)
        {

            // The direct cast expects a REG_BINARY value or a miss; a miss returns cbDefault,
            // which may be null.
            return (byte[])GetValue(root, sKeyName, sValueName, cbDefault);
        }

        public static List<string> GetStrings(RegistryKey root, string sKeyName, string sValueName)
        {

            object oValue = null;
            List<string> list = null;

            oValue = GetValue(root, sKeyName, sValueName);
            // Only REG_MULTI_SZ values, which come back as string[], produce a list; a missing
            // value or any other kind returns null rather than an empty list.
            if ((oValue != null) && (oValue is string[]))
            {
                list = new List<string>();
                list.AddRange((string[])oValue);
            }

            return list;
        }

        public static void SetString(RegistryKey root, string sKeyName, string sValueName, string sValue)
        {
            // Null deletes directly; passing it to SetValue would do the same.
            if (sValue == null)
            {
                RegistryHelper.DeleteKeyValue(root, sKeyName, sValueName);
                return;
            }

            SetValue(root, sKeyName, sValueName, sValue);
        }

        public static void SetStrings(RegistryKey root, string sKeyName, string sValueName, List<string> listValues)
        {

            // A null or empty list becomes null and deletes the value; otherwise the list is
            // copied to a string[] so the registry stores it as REG_MULTI_SZ.
            SetValue(root, sKeyName, sValueName, listValues != null && listValues.Count > 0 ? listValues.ToArray() : null);
        }

        public static void SetStrings(RegistryKey root, string sKeyName, string sValueName, string[] arrayValues)
        {

            // Follows the same rule as the List overload: an empty array removes the value instead
            // of writing an empty multi-string.
            SetValue(root, sKeyName, sValueName, (arrayValues != null) && (arrayValues.Length > 0) ? arrayValues : null);
        }

        public static void SetLong(RegistryKey root, string sKeyName, string sValueName, long lValue)
        {

            // Goes through the range check in SetValue, so a small long is stored as a DWORD and
            // GetLong later reads it back as an int widened to long.
            SetValue(root, sKeyName, sValueName, lValue);
        }

        public static void SetInt(RegistryKey root, string sKeyName, string sValueName, Int32 iValue)
        {

            // Always stored as a DWORD by SetValue.
            SetValue(root, sKeyName, sValueName, iValue);
        }

        public static void SetBinary(RegistryKey root, string sKeyName, string sValueName, byte[] cbValue)
        {

            // A null array reaches the delete branch of SetValue.
            SetValue(root, sKeyName, sValueName, cbValue);
        }

        public static void DeleteKey(RegistryKey root, string sKeyName)
        {

            if (root == null)
            {
                return;
            }

            // An empty path returns without touching the registry.
            if (string.IsNullOrEmpty(sKeyName))
            {
                return;
            }

            try
            {

                // The path is split at its last backslash so the leaf is deleted from its writable
                // parent: "Software\App\Cache" gives parent "Software\App" and leaf "Cache". A
                // position of 0 or -1 (only a leading separator, or none) deletes the name
                // straight from root.
                Int32 iPos = sKeyName.LastIndexOf("\\");
                if (iPos > 0)
                {
                    string sParentKey = sKeyName.Substring(0, iPos);
                    string sSubKey = sKeyName.Substring(iPos + 1);
                    using (RegistryKey rk = root.OpenSubKey(sParentKey, true))
                    {
                        // DeleteSubKey removes only a key that has no subkeys of its own;
                        // otherwise it throws, and the exception is handled below.
                        rk.DeleteSubKey(sSubKey);
                    }
                }
                else
                {
                    root.DeleteSubKey(sKeyName);
                }
            }
            catch (Exception ex)
            {
                // Exceptions whose text contains "No value exists" are not logged; all others are
                // logged at debug level. Every exception is swallowed, so callers get no failure
                // signal.
                if (ex.ToString().IndexOf("No value exists", StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    Log.d(TAG, "DeleteKey(" + sKeyName + ")", ex);
                }
            }
        }

        public static void DeleteKeyValue(RegistryKey root, string sKeyName, string sValueName)
        {

            if (root == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(sKeyName))
            {
                return;
            }

            // An empty value name would address the key's unnamed default value, so the call
            // returns instead.
            if (string.IsNullOrEmpty(sValueName))
            {
                return;
            }

            try
            {

                using (RegistryKey rk = root.OpenSubKey(sKeyName, true))
                {
                    if (rk != null)
                    {
                        // DeleteValue throws when the name does not exist; that exception text is
                        // filtered out of the log below, so deleting an absent value is silent.
                        rk.DeleteValue(sValueName);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.ToString().IndexOf("No value exists", StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    Log.d(TAG, "DeleteKeyValue(" + sKeyName + ", " + sValueName + ")", ex);
                }
            }
        }

        public static List<string> GetSubKeys(RegistryKey root, string sKeyName)
        {

            List<string> result = new List<string>();

            try
            {
                using (RegistryKey rk = root.OpenSubKey(sKeyName, false))
                {

                    // The null-conditional call leaves the list empty when the key does not exist,
                    // so callers receive a list rather than null.
                    string[] sSubKeyNames = rk?.GetSubKeyNames();
                    if ((sSubKeyNames != null) && (sSubKeyNames.Length > 0))
                    {
                        result.AddRange(sSubKeyNames);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and the list gathered so far, here still empty, is returned.
                Log.e(TAG, "GetSubKeys(" + sKeyName + ", " + sKeyName + ")", ex);
            }

            return result;
        }

        public static List<string> GetValueNames(RegistryKey root, string sKeyName)
        {

            List<string> result = new List<string>();

            try
            {
                using (RegistryKey rk = root.OpenSubKey(sKeyName, false))
                {
                    if (rk != null)
                    {
                        // A missing key leaves the list empty, as in GetSubKeys.
                        string[] sValueNames = rk.GetValueNames();
                        if ((sValueNames != null) && (sValueNames.Length > 0))
                        {
                            result.AddRange(sValueNames);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.e(TAG, "GetValueNames(" + sKeyName + ")", ex);
            }

            return result;
        }

        public static bool IsKey(RegistryKey root, string sKeyName)
        {
            // The 64-bit view is checked first, and the 32-bit view only if the key is not found
            // there.
            bool result = RegistryHelper.IsKey64(root, sKeyName);
            if (!result)
            {
                result = RegistryHelper.IsKey32(root, sKeyName);
            }

            return result;
        }

        private static bool IsKey64(RegistryKey root, string sKeyName)
        {

            // Only the existence of the subkey is tested, and its handle is closed at once.
            bool result = false;

            using (RegistryKey rk = RegistryHelper.GetKey64(root))
            {
                using (RegistryKey rk2 = rk.OpenSubKey(sKeyName))
                {
                    if (rk2 != null)
                    {
                        result = true;
                        rk2.Close();
                        rk2.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Checks only the 32-bit view; IsKey uses it as its fallback.
        /// </summary>
        public static bool IsKey32(RegistryKey root, string sKeyName)
        {

            bool result = false;

            using (RegistryKey rk = RegistryHelper.GetKey32(root))
            {
                using (RegistryKey rk2 = rk.OpenSubKey(sKeyName))
                {
                    if (rk2 != null)
                    {
                        result = true;
                        rk2.Close();
                        rk2.Dispose();
                    }
                }
            }

            return result;
        }
    }
}
