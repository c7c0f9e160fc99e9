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

      // Start only returns null when an existing process is reused, which cannot happen with
      // UseShellExecute false.
      using var p = Process.Start(psi)!;
      // stdout is read to the end before stderr, so a child that fills the stderr pipe first can
      // stall both sides.
      var stdout = await p.StandardOutput.ReadToEndAsync();
      var stderr = await p.StandardError.ReadToEndAsync();
      await p.WaitForExitAsync();

      // The exception carries both streams for diagnosis. With ignoreExitCode, stdout is returned
      // even when the run failed.
      if (ignoreExitCode is false && p.ExitCode != 0)
      {
         throw new Exception($"{fileName} {args} failed ({p.ExitCode}).\n{stdout}\n{stderr}");
      }

      return stdout;
   }
}
