/*
 * Runs in one of two modes. In launcher mode it copies this executable and its embedded
 * LauncherUpdate.dll into a new worker-* folder under a hidden .launcher-selfupdate directory
 * beside it, then starts that copy with --worker and its own directory, and returns 0. In worker
 * mode it checks its folder and the DLL's bytes, then calls the DLL's Program.Main by reflection.
 * Any failure is shown in a message box and returns 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

public static class Bootstrap
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            string currentExe = Process.GetCurrentProcess().MainModule.FileName;
            string baseDir = Path.GetDirectoryName(currentExe);

            // Only exactly two arguments beginning with "--worker" select worker mode; anything
            // else, including none, takes the launcher path.
            if (args.Length == 2 && args[0] == "--worker")
            {
                string launcherDir = Path.GetFullPath(args[1]);
                string selfUpdateRoot = Path.Combine(launcherDir, ".launcher-selfupdate");
                // The running copy must sit in a worker-* folder directly under the self-update
                // root of the directory it was given, compared case-insensitively.
                if (!new DirectoryInfo(baseDir).Parent.FullName.Equals(selfUpdateRoot, StringComparison.OrdinalIgnoreCase) ||
                    !Path.GetFileName(baseDir).StartsWith("worker-", StringComparison.Ordinal))
                    throw new Exception("更新模块位置不正确。");

                string module = Path.Combine(baseDir, "LauncherUpdate.dll");
                byte[] expected = ModuleBytes();
                // Both files are SHA-256 hashed and compared, so a DLL changed after writing is
                // refused.
                if (!File.Exists(module) || !Equal(File.ReadAllBytes(module), expected))
                    throw new Exception("更新模块校验失败，请重新打开登录器。");
                Assembly asm = Assembly.LoadFrom(module);
                MethodInfo main = asm.GetType("Program", true).GetMethod("Main");
                // The full args array, including "--worker", is passed on, and Main's result must
                // be an int.
                return (int)main.Invoke(null, new object[] { args });
            }

            string root = Path.Combine(baseDir, ".launcher-selfupdate");
            Directory.CreateDirectory(root);
            new DirectoryInfo(root).Attributes |= FileAttributes.Hidden;
            foreach (string d in Directory.GetDirectories(root, "worker-*"))
            {
                // IO or access errors skip just that folder and cleanup continues.
                try
                {
                    if (File.Exists(Path.Combine(d, ".launcher-worker")))
                    {
                        // A marked folder last written three days ago qualifies; one written
                        // yesterday is kept.
                        if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-2))
                        {
                            bool clean = true;
                            foreach (string f in Directory.GetFiles(d))
                            {
                                string name = Path.GetFileName(f);
                                if (name != "worker.exe" && name != "LauncherUpdate.dll" && name != ".launcher-worker") clean = false;
                            }
                            // Deletes only folders holding nothing but the three files written
                            // below.
                            if (clean && Directory.GetDirectories(d).Length == 0) Directory.Delete(d, true);
                        }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            string work = Path.Combine(root, "worker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, ".launcher-worker"), "TianMing DLL updater");
            File.Copy(currentExe, Path.Combine(work, "worker.exe"));
            File.WriteAllBytes(Path.Combine(work, "LauncherUpdate.dll"), ModuleBytes());
            var psi = new ProcessStartInfo(Path.Combine(work, "worker.exe"), "--worker \"" + baseDir + "\"");
            psi.WorkingDirectory = baseDir;
            psi.UseShellExecute = false;
            Process.Start(psi);
            // Returns at once without waiting for the worker.
            return 0;
        }
        catch (Exception ex)
        {
            // Unwrapping shows the DLL's own error instead of the reflection wrapper from Invoke.
            MessageBox.Show((ex.InnerException ?? ex).Message, "天命风流", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static byte[] ModuleBytes()
    {
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherUpdate.dll"))
        using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
    private static bool Equal(byte[] a, byte[] b)
    {
        using (var sha = SHA256.Create())
        {
            var ha = sha.ComputeHash(a);
            var hb = sha.ComputeHash(b);
            int diff = 0;
            // Every byte pair is checked with no early exit; any difference leaves diff nonzero.
            for (int i = 0; i < ha.Length; i++) diff |= ha[i] ^ hb[i];
            return diff == 0;
        }
    }
}
