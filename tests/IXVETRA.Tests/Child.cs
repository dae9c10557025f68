using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>
    /// Each scenario runs the program in a process of its own with a HOME of its own (Mono reads HOME, and so the
    /// registry in $HOME/.mono/registry, once per process).  The test calls Child.Run; the child process is this
    /// assembly's Main, which runs the named static scenario method.
    /// </summary>
    public static class Child
    {
        [STAThread]
        public static int Main(string[] args)
        {
            int dot = args[0].LastIndexOf('.');
            Type type = typeof(Child).Assembly.GetType("IXVETRA.Tests." + args[0].Substring(0, dot), true);
            MethodInfo scenario = type.GetMethod(args[0].Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                scenario.Invoke(null, null);
                Console.WriteLine("SCENARIO PASSED");
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("SCENARIO FAILED: " + e.InnerException);
                return 1;
            }
        }

        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "ixvetra-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        /// <summary>PATH with the stand-ins of stubs/ first, as the README's start command sets it.</summary>
        public static Dictionary<string, string> Stubs()
        {
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Child).Assembly.CodeBase).LocalPath), "..", "..", "..", "..", ".."));
            return new Dictionary<string, string> { { "PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") } };
        }

        /// <summary>Runs Class.Method in a child process; fails the test unless it passes. Returns what it printed.</summary>
        public static string Run(string scenario, string home, IDictionary<string, string> env = null, bool expectPass = true)
        {
            string exe = new Uri(typeof(Child).Assembly.CodeBase).LocalPath;    // not the runner's shadow copy
            ProcessStartInfo psi = new ProcessStartInfo("mono", "--debug \"" + exe + "\" " + scenario);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["HOME"] = home;
            if (env != null)
                foreach (KeyValuePair<string, string> kv in env)
                    psi.EnvironmentVariables[kv.Key] = kv.Value;
            StringBuilder output = new StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(180000))
                {
                    p.Kill();
                    p.WaitForExit();
                    Assert.Fail(scenario + " did not end:\n" + output);
                }
                p.WaitForExit();
                string text;
                lock (output) text = output.ToString();
                if (expectPass)
                    Assert.True(p.ExitCode == 0 && text.Contains("SCENARIO PASSED"), scenario + " exit " + p.ExitCode + ":\n" + text);
                return text + "EXIT " + p.ExitCode;
            }
        }
    }
}
