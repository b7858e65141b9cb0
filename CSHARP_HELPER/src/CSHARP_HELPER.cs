/*
 * Reads, writes and removes the shell verb command for a file extension in HKEY_CLASSES_ROOT, and
 * reports whether the current Windows user is in the built-in Administrators role. Every registry
 * path first goes through GetExtensionKey, which maps the extension to its class key. The public
 * registry methods then work under that key's shell\handler\command subkey, whose default value
 * holds the command line. Writing creates missing keys along the way, while reading and deleting
 * only open existing ones. Registry failures are caught and reported as a false return.
 */
using System;

using Microsoft.Win32;

namespace CSHARP_HELPER
{
    //=========================================================
    //    shortcut_handler
    //=========================================================

    public class shortcut_handler
    {
        /// <summary>
        /// Returns true both when the handler subtree is deleted and when the extension has no such
        /// command, and returns false only when a registry call throws. The class key comes back
        /// read-only, so shell is reopened writable before DeleteSubKeyTree.
        /// </summary>
        public bool DeleteExtensionCommand(string extension, string handler)
        {
            string command;
            try
            {
                if (this.GetExtensionCommand(extension, handler, out command))
                    this.GetExtensionKey(extension, false).OpenSubKey("shell", true).DeleteSubKeyTree(handler);

                return true;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Builds shell, then handler, then command under a writable class key, creating each
        /// missing level, and finally stores command as the default value, replacing any earlier
        /// one. A null class key or a denied write throws and gives false.
        /// </summary>
        public bool SetExtensionCommand(string extension, string handler, string command)
        {
            try
            {
                RegistryKey extKey = this.GetExtensionKey(extension);
                // Existence checks use read-only opens; writable opens are used only where a key
                // is created or written.
                if (extKey.OpenSubKey("shell") == null)
                    extKey.CreateSubKey("shell", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (extKey.OpenSubKey("shell").OpenSubKey(handler) == null)
                    extKey.OpenSubKey("shell", true).
                        CreateSubKey(handler, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (extKey.OpenSubKey("shell").OpenSubKey(handler).OpenSubKey("command") == null)
                    extKey.OpenSubKey("shell", true).OpenSubKey(handler, true).CreateSubKey("command", RegistryKeyPermissionCheck.ReadWriteSubTree);

                extKey.OpenSubKey("shell", true).OpenSubKey(handler, true).
                    OpenSubKey("command", true).SetValue("", command);

                return true;
            }
            catch{
                return false;
            }
        }
        public bool GetExtensionCommand(string extension, string handler, out string command)
        {
            // With createifmissing false, an unregistered extension yields a null key, and
            // dereferencing it throws inside GetExtensionHandlerCommand, so the result is false.
            return GetExtensionHandlerCommand(this.GetExtensionKey(extension, false), handler, out command);

        }
        private bool GetExtensionHandlerCommand(RegistryKey extension_key, string handler, out string command)
        {
            // Assigned first so the out parameter has a value on every return path; failures leave
            // it empty.
            command = "";
            try
            {


                if (extension_key.OpenSubKey("shell\\" + handler + "\\command") != null)
                {
                    // A missing default value gives null together with true; a non-string value
                    // throws InvalidCastException and gives false.
                    command= (string)extension_key.OpenSubKey("shell").OpenSubKey(handler).OpenSubKey("command").GetValue("");

                    return true;
                }
                else
                    return false;


            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Resolves ".ext" under HKEY_CLASSES_ROOT to the class key named by its default value,
        /// e.g. "txt" becomes ".txt" and then the key that value names. When the extension key is
        /// missing and createifmissing is true, it creates ".ext" pointing at
        /// ".ext_extension_handler" and returns that class key. With createifmissing the class key
        /// is opened writable, so SetExtensionCommand can create its shell subkey. Any exception
        /// gives null.
        /// </summary>
        private RegistryKey GetExtensionKey(string extension, bool createifmissing = true)
        {
            if (!extension.StartsWith(".")) extension = "." + extension;
            try
            {

                RegistryKey _FileExtKey = Registry.ClassesRoot.OpenSubKey(extension);


                if (_FileExtKey == null)
                {
                    if (createifmissing)
                    {
                        RegistryKey _ext = Registry.ClassesRoot.CreateSubKey(extension, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        _ext.SetValue("", extension + "_extension_handler");
                        _ext.Close();

                        // The extension key is new, but the class key it names may already exist,
                        // so it is reopened writable rather than recreated.
                        if (Registry.ClassesRoot.OpenSubKey(extension + "_extension_handler") == null)
                        {

                            return Registry.ClassesRoot.CreateSubKey(extension + "_extension_handler", RegistryKeyPermissionCheck.ReadWriteSubTree);
                        }
                        else
                            return Registry.ClassesRoot.OpenSubKey(extension + "_extension_handler", true);
                    }
                    else
                        return null;
                }

                else
                {

                    //now read extension key app association

                    string class_name = (string)_FileExtKey.GetValue("");
                    _FileExtKey.Close();
                    // If the extension key has no default value, class_name is null, OpenSubKey
                    // throws, and the catch returns null.
                    return Registry.ClassesRoot.OpenSubKey(class_name, createifmissing);
                }
            }
            catch
            {
                return null;
            }

        }

    }

    public class security
    {
        

        public bool IsAdministrator()
        {
            // Unlike the registry methods, this has no catch, so any exception from the identity
            // lookup reaches the caller.
            return (new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())).
                IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }
}
