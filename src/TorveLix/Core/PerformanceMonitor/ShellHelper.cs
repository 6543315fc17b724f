/*
 * Runs an external program and returns everything it wrote to standard output as one string; Bash
 * routes a command line through bash, Cmd runs a named executable with raw arguments.
 */
using System.Diagnostics;

namespace TorveLix.Core.PerformanceMonitor
{
/// <summary>
/// Linux下执行Shell命令的工具类
/// </summary>
public class ShellHelper
{ 
    public static string Bash(string command)
    { 
        // The command is wrapped in double quotes for bash -c, so embedded double quotes are
        // backslash-escaped to keep it one argument.
        var escapedArgs = command.Replace("\"", "\\\"");

        var process = new Process()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{escapedArgs}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }
        }; 
        process.Start();
        // Output is read to the end before waiting, so a child that fills the pipe buffer is not
        // left blocked while the parent waits for its exit.
        string result = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        process.Dispose(); 

        return result;
    }
        public static string Cmd(string fileName, string args)
        {
            string output = string.Empty;
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = fileName;
            info.Arguments = args;
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;

            // The using block disposes the process once it exits; only standard output is
            // redirected, so standard error is not captured.
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            return output;
        }
    }
}
