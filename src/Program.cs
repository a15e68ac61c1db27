/*
 * Launches the Java program main.jar from this executable's folder through cmd.exe, passing the
 * first command-line argument as a quoted function code. With a second argument of "admin", it
 * first runs TCStartAdmin.exe from the same folder and waits for it. If that cannot start or
 * returns a nonzero exit code, it launches the jar directly instead. The Java bin folder named in
 * conf\javahome.conf becomes the working directory. Each step and error goes through log, which
 * never throws.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Reflection;

namespace ConsoleApplication1
{
    class TCStart
    {
        /// <summary>
        /// Set once in Main so the unhandled-exception handler can retry with the same code.
        /// </summary>
        static string function;
        static void Main(string[] args)
        {
            // Without a function code nothing is launched; the problem is only logged.
            if (args.Length < 1) {
               log("missing function code");
                return;
            }
            function = args[0];
 
            if (args.Length>=2 && args[1].Equals("admin"))
            {
                try
                {
                    // The helper path is quoted because the install folder may contain spaces.
                    string command = "\"" + GetExePath() + "\\TCStartAdmin.exe\" " + QuoteArgument(function);
                    ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/C " + command);
                    info.CreateNoWindow = true;
                    info.UseShellExecute = false;
                    // From here on, an exception that no catch block handles makes
                    // UnhandledException retry the direct launch.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);

                    log("executing " + command);
                    Process p = Process.Start(info);
                    p.WaitForExit();
                    // A nonzero exit is turned into an exception so the catch below falls back to
                    // starting the jar directly.
                    if (p.ExitCode!=0)
                        throw new Exception("cmd.exe returned exit code "+p.ExitCode);

                }
                catch (Exception xx)
                {
                    log(xx.ToString());
                    log("Retry...");
                    try
                    {
                        StartTimeConnector(function);
                    }
                    catch (Exception xxx)
                    {
                        log(xxx.ToString());
                    }
                }
            }
            else
            {
                try
                {
                    StartTimeConnector(function);
                }
                catch (Exception xx)
                {
                    log(xx.ToString());
                }
            }
        }

        static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                log("Unhandled Exception: " + e.ExceptionObject.ToString());
                log("Retry...");
                StartTimeConnector(function);
            }
            catch (Exception xx)
            {
                log("Unhandled Exception: " + xx.ToString());
            }
        }

        static void StartTimeConnector(string function)
        {
            string exe_path = GetExePath();
            string javahome_path = getJavaHome(exe_path);
            string command =  "java -Dsun.java2d.d3d=false -jar \"" + exe_path + "\\main.jar\" " + QuoteArgument(function);
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/C " + command);
            // cmd.exe looks in its current directory before PATH, so running from the configured
            // bin folder picks that java. An empty path keeps the launcher's own current
            // directory.
            info.WorkingDirectory = javahome_path;
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            log("exe path = " + exe_path);
            log("WorkingDirectory = " + javahome_path);
            log("executing " + command);
            // The Java process is not awaited, so the launcher can exit while it runs.
            Process.Start(info);
        }

        /// <summary>
        /// Deleting double quotes and percent signs keeps the value as one cmd.exe argument with no
        /// %variable% expansion. For example, a"b%c becomes "abc", and null becomes "".
        /// </summary>
        static string QuoteArgument(string value)
        {
            if (value == null)
                return "\"\"";
            return "\"" + value.Replace("\"", "").Replace("%", "") + "\"";
        }

        static string GetExePath()
        {
            // CodeBase is a file URI; LocalPath turns it into an ordinary path of the running
            // assembly.
            string exeFile = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;
            return Path.GetDirectoryName(exeFile);
        }

        /// <summary>
        /// Returns the bin folder with a trailing separator, or "" when the file is missing, empty
        /// or unreadable, or its folder has no bin. For example, a file holding C:\jdk and a
        /// newline gives C:\jdk\bin\.
        /// </summary>
        static string getJavaHome(string exePath)
        {
            try
            {
                Stream stream = new FileStream(exePath + "\\conf\\javahome.conf", FileMode.Open, FileAccess.Read);
                byte[] javaHomeBytes = ReadFully(stream);
                stream.Close();
                if (javaHomeBytes.Length == 0)
                    return "";
                else
                {
                    string javaHome = Encoding.UTF8.GetString(javaHomeBytes).Trim();
                    string javaBin = Path.Combine(javaHome, "bin") + Path.DirectorySeparatorChar;
                    if (!Directory.Exists(javaBin))
                        return "";
                    return javaBin;
                }
            }
            catch (Exception xx)
            {
                log(xx.ToString());
                return "";
            }
        }

        /// <summary>
        /// Copies the stream in 8 KB chunks until Read returns 0, then closes the stream it was
        /// given.
        /// </summary>
        public static byte[] ReadFully(Stream stream)
        {
            MemoryStream outputStream = new MemoryStream();
            byte[] buffer = new byte[8 * 1024];
            int len;
            while ((len = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                outputStream.Write(buffer, 0, len);
            }
            stream.Close();
            return outputStream.ToArray();
        }

        /// <summary>
        /// Failures are swallowed so logging can never break a launch or a catch block; the log
        /// folder is created if missing.
        /// </summary>
        static void log(string line)
        {
            try
            {
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                line = now + " " + "TCStart: " + line;
                Console.WriteLine(line);
                Directory.CreateDirectory(@"C:\Windows\temp");
                File.AppendAllText(@"C:\Windows\temp\TCStart.log", line + Environment.NewLine);
            }
            catch (Exception)
            { }
        }
    }
}
