/*
 * xUnit tests that drive shortcut_handler's set, get and delete against Registry.ClassesRoot. They
 * check each outcome by reading it back through the handler or straight from the registry. Each
 * test works on its own random extension, so tests cannot collide with each other or with real
 * associations.
 */
using System;

using Microsoft.Win32;
using Xunit;

using CSHARP_HELPER;

namespace CSHARP_HELPER_TESTS
{
    // Runs against the real registry (under Mono, its files); every test removes the keys it made.
    public class shortcut_handler_tests
    {
        readonly shortcut_handler sc_handler = new shortcut_handler();
        /// <summary>
        /// A dot, then "t", then a GUID as 32 hex digits without dashes; it is fresh per test
        /// because xUnit builds a new class instance for each test.
        /// </summary>
        readonly string extension = ".t" + Guid.NewGuid().ToString("N");

        void RemoveKeys(params string[] keys)
        {
            // throwOnMissingSubKey is false, so keys that were never created or are already gone
            // are skipped without an exception.
            foreach (string key in keys)
                Registry.ClassesRoot.DeleteSubKeyTree(key, false);
        }

        [Fact]
        public void set_read_and_delete_command_of_unregistered_extension()
        {
            try
            {
                string command;
                Assert.True(sc_handler.SetExtensionCommand(extension, ">>> handler", "\"a.exe\" \"%1\""));
                Assert.True(sc_handler.GetExtensionCommand(extension, ">>> handler", out command));
                Assert.Equal("\"a.exe\" \"%1\"", command);

                Assert.True(sc_handler.SetExtensionCommand(extension, ">>> handler", "\"b.exe\" \"%1\""));
                Assert.True(sc_handler.GetExtensionCommand(extension, ">>> handler", out command));
                Assert.Equal("\"b.exe\" \"%1\"", command);

                Assert.True(sc_handler.DeleteExtensionCommand(extension, ">>> handler"));
                Assert.False(sc_handler.GetExtensionCommand(extension, ">>> handler", out command));
            }
            finally
            {
                // Besides the extension key, it also removes the extension-plus-_extension_handler
                // key, so neither is left after the test.
                RemoveKeys(extension, extension + "_extension_handler");
            }
        }

        [Fact]
        public void missing_extension_reads_false_and_deletes_true()
        {
            string command;
            Assert.False(sc_handler.GetExtensionCommand(extension, "handler", out command));
            // Deleting a command that never existed counts as success and must not create the
            // extension key, which the next assertion checks.
            Assert.True(sc_handler.DeleteExtensionCommand(extension, "handler"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(extension));
        }

        [Fact]
        public void set_command_of_registered_extension_whose_class_key_has_no_shell()
        {
            // For example, .t1f2 gives t1f2file; the extension key's default value points to this
            // class key, which gets no shell subkey here.
            string class_key = extension.Substring(1) + "file";
            try
            {
                Registry.ClassesRoot.CreateSubKey(extension).SetValue("", class_key);
                Registry.ClassesRoot.CreateSubKey(class_key);

                string command;
                Assert.True(sc_handler.SetExtensionCommand(extension, "handler", "c.exe"));
                Assert.True(sc_handler.GetExtensionCommand(extension, "handler", out command));
                Assert.Equal("c.exe", command);
            }
            finally
            {
                RemoveKeys(extension, class_key);
            }
        }
    }
}
