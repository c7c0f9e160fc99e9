/*
 * Probes a serial port by opening it, optionally writing wake commands, and scanning incoming text
 * for a broadcast line. On a hit the still-open port goes to the caller with the unread text that
 * followed the line. On timeout, cancellation or error the port is disposed and null comes back,
 * with errors logged instead of thrown.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;

namespace Galdetix.LightningEye.Shared.Helpers;

public sealed record SerialPortProbeResult(SerialPort Port, string BroadcastLine, string Residue);

public static class SerialPortProbe
{
   /// <summary>
   /// This list is sent only when a caller passes it as wakeCommands; TryPortAsync has no default
   /// list.
   /// </summary>
   public static readonly IReadOnlyList<string> WakeCommands = ["OUTMASK0", "STARTBTD1"];

   const int WakeCommandGapMs = 200;

   /// <summary>
   /// Opens <paramref name="portName"/> with the given line settings, sends any wake commands, then
   /// reads until the next broadcast frame or <paramref name="timeout"/>. On success the open
   /// port and the bytes after the frame (carried into the next reader) come back in the result.
   /// </summary>
   public static async Task<SerialPortProbeResult?> TryPortAsync(
         string portName,
         SerialLineSettings lineSettings,
         TimeSpan timeout,
         ILogger logger,
         CancellationToken ct = default,
         IReadOnlyList<string>? wakeCommands = null)
      {
      SerialPort? sp = null;
      // Set just before returning a result so the finally block leaves that port open; the caller
      // then owns it and must dispose it.
      var handedOver = false;

      try
      {
         sp = new SerialPort(portName)
         {
            BaudRate = lineSettings.BaudRate,
            Parity = lineSettings.Parity,
            DataBits = lineSettings.DataBits,
            StopBits = lineSettings.StopBits,
            Handshake = lineSettings.Handshake,
            ReadTimeout = 150,
            WriteTimeout = 150,
            DtrEnable = lineSettings.DtrRtsEnable,
            RtsEnable = lineSettings.DtrRtsEnable,
            NewLine = "\r\n"
         };
         sp.Open();

         if (wakeCommands is not null)
         {
            foreach (var cmd in wakeCommands)
            {
               var bytes = Utils.ToSerial(cmd);
               sp.Write(bytes, 0, bytes.Length);
               logger.LogInformation("Sent wake command {Command} on {PortName}.", cmd, portName);
               // Cancellation during this pause throws OperationCanceledException, which is caught
               // below and becomes null.
               await Task.Delay(WakeCommandGapMs, ct);
            }
         }

         var sw = Stopwatch.StartNew();
         var sb = new StringBuilder();

         while (sw.Elapsed < timeout && ct.IsCancellationRequested is false)
         {
            try
            {
               // ReadExisting returns whatever is buffered without waiting for a full line, so one
               // line can arrive split across chunks.
               var chunk = sp.ReadExisting();
               if (string.IsNullOrEmpty(chunk) is false)
               {
                  sb.Append(chunk);
                  var s = sb.ToString();
                  int nl;

                  // For example, buffered text 'a', CRLF, 'b' yields line 'a' and leaves 'b' to be
                  // joined with the next chunk.
                  while ((nl = s.IndexOf('\n')) >= 0)
                  {
                     var line = s[..nl].TrimEnd('\r');
                     s = s[(nl + 1)..];

                     if (string.IsNullOrEmpty(line) is false && Utils.IsBroadcastMessage(Utils.RemoveMessageStartFlag(line)))
                     {
                        handedOver = true;
                        // s holds the text after the matched line and is returned as Residue so
                        // the next reader does not lose it.
                        return new SerialPortProbeResult(sp, line, s);
                     }
                  }

                  sb.Clear();
                  sb.Append(s);
               }
               else
               {
                  await Task.Delay(50, ct);
               }
            }
            catch (TimeoutException)
            {
            }
         }

         // Also reached when the token is cancelled between reads, since the loop condition checks
         // it without throwing.
         logger.LogInformation("Broadcast not received within {Timeout} on port {PortName}.", timeout, portName);
         return null;
      }
      catch (UnauthorizedAccessException)
      {
         logger.LogInformation("Port {PortName} is already in use.", portName);
         return null;
      }
      catch (OperationCanceledException)
      {
         return null;
      }
      catch (Exception ex)
      {
         logger.LogInformation(ex, "Error reading on port {PortName}.", portName);
         return null;
      }
      finally
      {
         if (handedOver is false)
         {
            sp?.Dispose();
         }
      }
   }
}
