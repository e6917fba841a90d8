/*
 * Runs OpenVPNInstallation.exe as a child process and checks the registry it leaves behind. The
 * static constructor points both a Mono registry and the programfiles variable into a new
 * temporary folder, and copies openvpnserv.exe and subinacl.exe from the test's base directory
 * into its PelvaTec bin folder. The child process inherits these environment variables, so it
 * reads and writes the same registry the tests inspect. Before each test, the instance constructor
 * resets SOFTWARE and SYSTEM. Each test then calls Run with -install or -uninstall and checks keys
 * with KeyExists or by reading values directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace OpenVPNInstallation.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The random name gives each test run its own registry and files, so runs never see each
        /// other's keys.
        /// </summary>
        static readonly String Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        static readonly String ProgramFiles = Path.Combine(Folder, "programfiles");

        static ProgramTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("programfiles", ProgramFiles);
            String Bin = Path.Combine(ProgramFiles, "PelvaTec", "bin");
            Directory.CreateDirectory(Bin);
            // File.Copy without overwrite would throw on an existing file; the folder is new, so
            // it cannot.
            foreach (String Exe in new[] { "openvpnserv.exe", "subinacl.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe), Path.Combine(Bin, Exe));
        }

        // Each test starts from an empty registry but for the key that every 64-bit Windows has.
        public ProgramTests()
        {
            // Passing false keeps these calls from throwing when the key is already absent, as in
            // the first test.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node").Close();
        }

        static String Run(String Argument)
        {
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPNInstallation.exe");
                process.StartInfo.Arguments = Argument;
                process.Start();
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child while the parent waits.
                String Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every Run also asserts a zero exit code, so each test fails on an installer
                // error.
                Assert.Equal(0, process.ExitCode);
                return Output;
            }
        }

        static Boolean KeyExists(String Name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Name))
                return key != null;
        }

        [Fact]
        public void InstallReplacesOldKeyAndRegistersService()
        {
            using (RegistryKey old = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OpenVPN"))
                old.SetValue("exe_path", "old");

            Run("-install");

            Assert.False(KeyExists(@"SOFTWARE\OpenVPN"));
            String Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "pelvatec");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\OpenVPN"))
            {
                // The count equals the nine values checked below, so any extra value also fails
                // the test.
                Assert.Equal(9, key.ValueCount);
                Assert.Equal("1", key.GetValue("allow_edit"));
                Assert.Equal("1", key.GetValue("allow_password"));
                Assert.Equal("1", key.GetValue("log_append"));
                Assert.Equal("1", key.GetValue("service_only"));
                Assert.Equal("ovpn", key.GetValue("config_ext"));
                Assert.Equal("NORMAL_PRIORITY_CLASS", key.GetValue("priority"));
                Assert.Equal(Path.Combine(Data, "config"), key.GetValue("config_dir"));
                Assert.Equal(Path.Combine(Data, "log"), key.GetValue("log_dir"));
                // The expected exe_path is built from the programfiles folder set in the static
                // constructor.
                Assert.Equal(Path.Combine(ProgramFiles + "\\PelvaTec", @"bin\openvpn.exe"), key.GetValue("exe_path"));
            }
            // subinacl.exe records a grant as a value under the service's Security subkey, so this
            // confirms the service exists and everyone was granted STO.
            using (RegistryKey security = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OpenVPNService\Security"))
                Assert.Equal("STO", security.GetValue("everyone"));
        }

        [Fact]
        public void UninstallAfterInstallRemovesKeysAndService()
        {
            Run("-install");

            Run("-uninstall");

            Assert.False(KeyExists(@"SOFTWARE\OpenVPN"));
            Assert.False(KeyExists(@"SOFTWARE\Wow6432Node\OpenVPN"));
            Assert.False(KeyExists(@"SYSTEM\CurrentControlSet\Services\OpenVPNService"));
        }

        [Fact]
        public void UninstallWithoutKeysEndsNormally()
        {
            // With no keys present, uninstall must still exit with 0 and report the missing key.
            Assert.Contains("Key Dont Exist", Run("-uninstall"));
        }
    }
}
