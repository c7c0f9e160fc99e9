/*
 * Runs a program without a shell or window and returns its standard output. A non-zero exit code
 * raises an exception unless ignoreExitCode is set.
 */
using System.Diagnostics;

namespace Galdetix.LightningEye.Shared.Helpers;

public static class ProcessHelper
{
   public static async Task<string> RunAsync(string fileName, string args, bool ignoreExitCode = false)
   {
      var psi = new ProcessStartInfo
      {
         FileName = fileName,
         Arguments = args,
         UseShellExecute = false,
         RedirectStandardOutput = true,
         RedirectStandardError = true,
         CreateNoWindow = true
      };

      using var p = Process.Start(psi)!;
      // stdout and stderr are drained at the same time, so neither pipe can fill and stall the
      // child.
      var stdoutTask = p.StandardOutput.ReadToEndAsync();
      var stderrTask = p.StandardError.ReadToEndAsync();
      var stdout = await stdoutTask;
      var stderr = await stderrTask;
      // Awaited only after both streams reach end of file, so the exit code checked next is final.
      await p.WaitForExitAsync();

      if (ignoreExitCode is false && p.ExitCode != 0)
      {
         // The message includes both captured streams, so the caller sees why the program failed.
         throw new Exception($"{fileName} {args} failed ({p.ExitCode}).\n{stdout}\n{stderr}");
      }

      return stdout;
   }
}
