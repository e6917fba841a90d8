/*
 * Runs as a console helper that, given -install as its first argument, re-registers a Windows
 * service through openvpnserv.exe, grants rights on the service named OpenVPNService with
 * subinacl.exe, and rewrites an OpenVPN configuration key under HKLM. Given -uninstall, it removes
 * the service and deletes those keys. Each external tool is run the same way: it starts with
 * redirected output, gets one second to exit, has its stdout and stderr read on pool tasks, and is
 * killed on timeout. Every step sits in its own try block, so a failure is printed or swallowed
 * and the next step still runs, in the order remove, install, grant, registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;



namespace OpenVPNInstallation
{
    /// <summary>
    /// Holds only the entry point and the stream-reading helper; it keeps no fields, so all state
    /// lives in Main's locals.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Only args[0] is examined, with an exact, case-sensitive comparison: "-install" and
        /// "-uninstall" select a mode, and no arguments or any other first argument make Main
        /// return at once without output.
        /// </summary>
        static void Main(string[] args)
        {
            // Shared by every step and set back to empty before each run, so what a step prints
            // never comes from an earlier step.
            String ProcessOutput = String.Empty;
            String ProcessError = String.Empty;
            String Command;

            if (args.Length > 0 && args[0]=="-install")
            {

                // Built from the programfiles environment variable plus a fixed subfolder; if the
                // variable were unset, the null would concatenate as empty and every tool path
                // below would start at the drive root.
                string programFiles = Environment.GetEnvironmentVariable("programfiles") + "\\PelvaTec";
                try
                {
                    // First install step removes any existing service registration. An exception
                    // here, such as a missing executable or the one-second timeout, is printed by
                    // the catch below, and the install step still runs.
                    Console.WriteLine("Removing Old OpenVPN Service...");
                    // The remove, install and uninstall steps all run this same
                    // bin\openvpnserv.exe and differ only in the argument passed.
                    String MyFile = Path.Combine(programFiles, @"bin\openvpnserv.exe");

                    ProcessOutput = String.Empty; ProcessError = String.Empty;

                    Int32 ExitCode;

                    using (Process process = new Process())
                    {
                        // UseShellExecute must be false for the stdout and stderr redirection set
                        // below to be allowed; CreateNoWindow keeps the child from opening its own
                        // console window.
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.FileName = MyFile;
                        process.StartInfo.Arguments = "-remove";


                        // Start throws if the file at MyFile cannot be run, which jumps straight
                        // to the catch and skips the waits and reads.
                        process.Start();

                        // Runs the one-second WaitForExit on a pool task so it proceeds alongside
                        // the two readers started next; its result is true only if the child
                        // exited within 1000 ms.
                        Task<Boolean> outputTimeoutTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                        // Both pipes are drained concurrently by ReadStream so that a child
                        // writing a lot to either one cannot block on a full pipe buffer while the
                        // other is being read. The StreamReader is passed as the task's state
                        // object, which is why ReadStream takes Object.
                        using (Task<String> outputReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardOutput))
                        using (Task<String> errorReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardError))
                        {
                            // Blocks the main thread until the timeout task finishes, which
                            // happens once the child exits or the 1000 ms run out.
                            bool processExited = outputTimeoutTask.Result;

                            // Killing on timeout ends the child so its pipe handles close and the
                            // ReadToEnd calls can reach end of stream; without it, the WaitAll
                            // below could wait as long as the child keeps running.
                            if (!processExited) process.Kill();

                            // Awaited even after a kill so both texts are complete before the
                            // results are taken.
                            Task.WaitAll(outputReadTask, errorReadTask);

                            // Example: a child still running after 1000 ms gives processExited
                            // false and is killed, and its partial output is collected. This
                            // exception then discards that output and goes to the catch, which
                            // prints the exception text instead.
                            if (!processExited)
                                throw new TimeoutException("Process wait timeout expired");

                            // ExitCode can only be read after the child has exited, which holds
                            // here because the timeout case has already thrown.
                            ExitCode = process.ExitCode;
                            ProcessOutput = outputReadTask.Result;
                            ProcessError = errorReadTask.Result;
                        }
                    }
                    // Only standard output is printed for this step; ProcessError is captured but
                    // not shown.
                    Console.WriteLine("OutPut:" + ProcessOutput);
                }
                catch (Exception Ex)
                {
                    Console.WriteLine("Exception:" + Ex.ToString());

                }

                // Second step registers the service anew with -install. It runs whether or not the
                // removal succeeded and uses the same launch, wait and kill sequence with the same
                // one-second limit.
                try
                {
                    Console.WriteLine("Installing New OpenVPN Service...");
                    String MyFile = Path.Combine(programFiles, @"bin\openvpnserv.exe");

                    ProcessOutput = String.Empty; ProcessError = String.Empty;

                    Int32 ExitCode;

                    using (Process process = new Process())
                    {
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.FileName = MyFile;
                        process.StartInfo.Arguments = "-install";


                        process.Start();

                        Task<Boolean> outputTimeoutTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                        using (Task<String> outputReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardOutput))
                        using (Task<String> errorReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardError))
                        {
                            bool processExited = outputTimeoutTask.Result;

                            if (!processExited) process.Kill();

                            Task.WaitAll(outputReadTask, errorReadTask);

                            if (!processExited)
                                throw new TimeoutException("Process wait timeout expired");

                            ExitCode = process.ExitCode;
                            ProcessOutput = outputReadTask.Result;
                            ProcessError = errorReadTask.Result;
                        }
                    }
                    Console.WriteLine("OutPut:" + ProcessOutput);
                }
                catch (Exception Ex)
                {
                    Console.WriteLine("Exception:" + Ex.ToString());

                }
               
                // Third step runs subinacl.exe from the same bin folder with Command as its
                // arguments, applying the grant to the service named OpenVPNService. The result is
                // printed but not checked.
                try
                {
                    String SubinPath = Path.Combine(programFiles, @"bin\subinacl.exe");

                    ProcessOutput = String.Empty; ProcessError = String.Empty;
                    // The service name is wrapped in escaped quotes so it reaches subinacl as a
                    // single argument.
                    Command = "/SERVICE \"OpenVPNService\" /GRANT=everyone=STO";
                    Console.WriteLine("-----------------");
                    Console.WriteLine(Command);
                    Console.WriteLine("-----------------");
                    Console.WriteLine("Assigning Access Rights for OpenVPN Service to User:everyone ");
                    Int32 ExitCode;

                    using (Process process = new Process())
                    {
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.FileName = SubinPath;
                        process.StartInfo.Arguments = Command;


                        process.Start();

                        Task<Boolean> outputTimeoutTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                        using (Task<String> outputReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardOutput))
                        using (Task<String> errorReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardError))
                        {
                            bool processExited = outputTimeoutTask.Result;

                            if (!processExited) process.Kill();

                            Task.WaitAll(outputReadTask, errorReadTask);

                            if (!processExited)
                                throw new TimeoutException("Process wait timeout expired");

                            ExitCode = process.ExitCode;
                            ProcessOutput = outputReadTask.Result;
                            ProcessError = errorReadTask.Result;
                        }
                        // Unlike the other steps, this one prints both streams, and it does so
                        // inside the process using block; if the timeout exception fires, neither
                        // line runs.
                        Console.WriteLine("OutPut:" + ProcessOutput);
                        Console.WriteLine("Error:" + ProcessError);

                    }

                }
                catch (Exception Ex)
                {
                    Console.WriteLine("Exception:" + Ex.ToString());
                

                }

                // OS bitness picks the registry layout. On a 64-bit system, stale keys are removed
                // from both SOFTWARE and SOFTWARE\Wow6432Node and the new key is written under
                // Wow6432Node; on a 32-bit system only SOFTWARE is used.
                if (Environment.Is64BitOperatingSystem)
                {

                    // The outer empty catch swallows any failure of the cleanup or key creation,
                    // so output stops after the last successful message and the program still ends
                    // normally.
                    try
                    {
                        Console.WriteLine("Creating Registery Keys for OpenVPN.... ");
                        RegistryKey w64key1;
                        RegistryKey w64software1;

                        // Each deletion has its own empty catch, so a failure on one key skips
                        // neither the next deletion nor the key creation.
                        try
                        {

                            // OpenSubKey returns null when the key does not exist, which routes to
                            // the "Key Dont Exist" message instead of a deletion.
                            w64key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);
                            if (w64key1 != null)
                            {
                                Console.WriteLine("Key  Exist");
                                // DeleteSubKeyTree is called on the parent because it removes the
                                // named child together with all of its subkeys. The existence
                                // check above keeps it from being called for a missing key, which
                                // would throw.
                                w64software1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);
                                w64software1.DeleteSubKeyTree("OpenVPN");
                                w64software1.Close();
                                Console.WriteLine("Delete Previous Key");
                            }
                            else
                            {
                                Console.WriteLine("Key Dont Exist");
                            }


                            w64key1.Close();

                        }
                        catch { }


                        try
                        {
                            RegistryKey w64wkey1;
                            RegistryKey w64wsoftware1;

                            // Same removal for the copy under SOFTWARE\Wow6432Node, attempted even
                            // if the first deletion failed.
                            w64wkey1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\OpenVPN", true);
                            if (w64wkey1 != null)
                            {
                                Console.WriteLine("Key  Exist");
                                w64wsoftware1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);
                                w64wsoftware1.DeleteSubKeyTree("OpenVPN");
                                w64wsoftware1.Close();
                                Console.WriteLine("Delete Previous Key");
                            }

                            w64wkey1.Close();

                        }
                        catch { }

                        // config_dir and log_dir are the config and log children of a fixed folder
                        // under the common application data folder (C:\ProgramData on a default
                        // Windows install). exe_path points at openvpn.exe in the same bin folder
                        // as the tools run above.
                        String purevpData = Path.Combine(Environment.GetFolderPath
                                 (Environment.SpecialFolder.CommonApplicationData), "pelvatec");
                        String configpath = Path.Combine(purevpData, "config");
                        String exepath = Path.Combine(programFiles, @"bin\openvpn.exe");
                        String logpath = Path.Combine(purevpData, "log");
                        // Opened writable because CreateSubKey below needs write access on the
                        // parent. CreateSubKey opens the OpenVPN key if it still exists and
                        // otherwise creates it, so the values are set either way.
                        RegistryKey rWHKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);

                        RegistryKey subkey = rWHKLM.CreateSubKey("OpenVPN");

                        // Every value is stored as a string (REG_SZ), since SetValue with a string
                        // argument picks that type, so flags such as allow_edit hold the text 1
                        // rather than a DWORD.
                        subkey.SetValue("allow_edit", "1");
                        subkey.SetValue("allow_password", "1");
                        subkey.SetValue("config_dir", configpath); 
                        subkey.SetValue("config_ext", "ovpn");
                        subkey.SetValue("exe_path", exepath); 
                        subkey.SetValue("log_append", "1");
                        subkey.SetValue("log_dir", logpath); 
                        subkey.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                        subkey.SetValue("service_only", "1");
                        subkey.Close();
                        Console.WriteLine("Key Created");


                    }
                    catch { }
                }
                else
                {
                    // 32-bit branch: same cleanup and values as the 64-bit branch, but only
                    // SOFTWARE\OpenVPN is deleted and the new key is created directly under
                    // SOFTWARE.
                    try
                    {
                        Console.WriteLine("Creating Registery Keys for OpenVPN.... ");
                        RegistryKey w32key1;
                        RegistryKey w32software1;

                        try
                        {

                            w32key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);
                            if (w32key1 != null)
                            {
                                Console.WriteLine("Key  Exist");
                                w32software1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);
                                w32software1.DeleteSubKeyTree("OpenVPN");
                                w32software1.Close();
                                Console.WriteLine("Delete Previous Key");
                            }


                            w32key1.Close();

                        }
                        catch { }


                        String purevpData = Path.Combine(Environment.GetFolderPath
                                 (Environment.SpecialFolder.CommonApplicationData), "pelvatec");
                        String configpath = Path.Combine(purevpData, "config");
                        String exepath = Path.Combine(programFiles, @"bin\openvpn.exe");
                        String logpath = Path.Combine(purevpData, "log");
                        // The parent here is plain SOFTWARE, so the key lands at
                        // HKLM\SOFTWARE\OpenVPN.
                        RegistryKey rWHKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE",true);

                        RegistryKey subkey = rWHKLM.CreateSubKey("OpenVPN");

                        subkey.SetValue("allow_edit", "1");
                        subkey.SetValue("allow_password", "1");
                        subkey.SetValue("config_dir",configpath);
                        subkey.SetValue("config_ext", "ovpn");
                        subkey.SetValue("exe_path", exepath);
                        subkey.SetValue("log_append", "1");
                        subkey.SetValue("log_dir", logpath);
                        subkey.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                        subkey.SetValue("service_only", "1");
                        subkey.Close();
                        Console.WriteLine("Key Created");


                    }
                    catch
                    { }
                }
            }
            else if(args.Length > 0 && args[0]=="-uninstall")
            {
                // Uninstall resolves the same folder as install, so it expects the tools where
                // install mode ran them.
                string programFiles = Environment.GetEnvironmentVariable("programfiles") + "\\PelvaTec";
                // Removal uses the same launch-and-wait sequence and one-second limit as the
                // install steps; a failure is printed, and the registry cleanup below still runs.
                try
                {
                    Console.WriteLine("Removing openVPN Service...");
                    String MyFile = Path.Combine(programFiles, @"bin\openvpnserv.exe");

                    ProcessOutput = String.Empty; ProcessError = String.Empty;

                    Int32 ExitCode;

                    using (Process process = new Process())
                    {
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.FileName = MyFile;
                        process.StartInfo.Arguments = "-remove";


                        process.Start();

                        Task<Boolean> outputTimeoutTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                        using (Task<String> outputReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardOutput))
                        using (Task<String> errorReadTask = Task.Factory.StartNew<String>(ReadStream, process.StandardError))
                        {
                            bool processExited = outputTimeoutTask.Result;

                            if (!processExited) process.Kill();

                            Task.WaitAll(outputReadTask, errorReadTask);

                            if (!processExited)
                                throw new TimeoutException("Process wait timeout expired");

                            ExitCode = process.ExitCode;
                            ProcessOutput = outputReadTask.Result;
                            ProcessError = errorReadTask.Result;
                        }
                    }
                    Console.WriteLine("OutPut:" + ProcessOutput);
                }
                catch (Exception Ex)
                {
                    Console.WriteLine("Exception:" + Ex.ToString());

                }

                // Uninstall performs only the deletions from the install branch: no key is
                // recreated and subinacl is not run. Bitness picks the same key locations as in
                // install.
                if (Environment.Is64BitOperatingSystem)
                {

                    try
                    {
                        RegistryKey w64key;
                        RegistryKey w64software;
                        RegistryKey w64wkey;
                        RegistryKey w64wsoftware;

                    // This inner try keeps a failure on SOFTWARE\OpenVPN from skipping the
                    // Wow6432Node deletion below; the outer catch around both swallows anything
                    // else.
                    try
                    {
                        Console.WriteLine("Removing openVPN Registery Keys ...");

                        w64key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);
                        if (w64key != null)
                        {
                            Console.WriteLine("Key  Exist");
                            w64software = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);
                            w64software.DeleteSubKeyTree("OpenVPN");
                            w64software.Close();
                            Console.WriteLine("Delete Previous Key");
                        }
                        else
                        {
                            Console.WriteLine("Key Dont Exist");
                        }


                        w64key.Close();

                    }
                    catch { }


                        try
                        {

                            w64wkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\OpenVPN", true);
                            if (w64wkey != null)
                            {
                                Console.WriteLine("Key  Exist");
                                w64wsoftware = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);
                                w64wsoftware.DeleteSubKeyTree("OpenVPN");
                                w64wsoftware.Close();
                                Console.WriteLine("Delete Previous Key");
                            }

                            w64wkey.Close();

                        }
                        catch { }
                    }
                    catch{ }

                }
                else
                {
                    // 32-bit uninstall removes only the SOFTWARE\OpenVPN key.
                    try
                    {
                        Console.WriteLine("Removing openVPN Registery Keys ...");
                        try
                        {
                            RegistryKey w32key1;
                            RegistryKey w32software1;
                            w32key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);
                            if (w32key1 != null)
                            {
                                Console.WriteLine("Key  Exist");
                                w32software1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);
                                w32software1.DeleteSubKeyTree("OpenVPN");
                                w32software1.Close();
                                Console.WriteLine("Delete Previous Key");

                            }


                            w32key1.Close();

                        }
                        catch { }
                    }
                    catch{ }
                }
            }

        }

        /// <summary>
        /// Thread-pool body for the read tasks. The state argument must be a StreamReader, and
        /// ReadToEnd blocks until the child closes that pipe. Each task therefore returns the
        /// child's whole output for one stream, or an empty string if it wrote nothing.
        /// </summary>
        static String ReadStream(Object streamReader)
        {
            return ((StreamReader)streamReader).ReadToEnd();
        }
    }
}
