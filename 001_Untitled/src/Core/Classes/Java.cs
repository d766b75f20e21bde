using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Untitled.Core.Classes
{
    static class Java
    {

        /// <summary>
        /// Prepares "java -jar jarPath args" without starting it, or returns null when no Java
        /// runtime is found in JAVA_HOME's bin folder or on the PATH.
        /// </summary>
        public static Process RunJar(String jarPath, String[] args)
        {

            String java = FindJava();

            if (java == null)
                return null;

            Process process = new Process();
            process.StartInfo.FileName = java;
            process.StartInfo.Arguments = String.Join(" ", new[] { "-jar", jarPath }.Concat(args).Select(a => "\"" + a + "\""));
            process.StartInfo.UseShellExecute = false;

            return process;

        }

        private static String FindJava()
        {

            String javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            String path = Environment.GetEnvironmentVariable("PATH") ?? String.Empty;

            var folders = (String.IsNullOrEmpty(javaHome) ? new String[0] : new[] { Path.Combine(javaHome, "bin") })
                .Concat(path.Split(Path.PathSeparator));

            foreach (String folder in folders.Where(f => f.Length > 0))
            {

                foreach (String name in new[] { "java.exe", "java" })
                {

                    if (File.Exists(Path.Combine(folder, name)))
                        return Path.Combine(folder, name);

                }

            }

            return null;

        }

    }
}
