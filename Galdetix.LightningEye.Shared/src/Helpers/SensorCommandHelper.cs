using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Shared.Helpers;

public static class SensorCommandHelper
{
   /// <summary>
   /// Loads all valid commands from a text file.
   /// </summary>
   /// <param name="filePath">Relative or absolute path to the file</param>
   /// <returns>Array of SensorCommand objects</returns>
   public static async Task<SensorCommand[]> LoadCommandsFromFile(string filePath)
   {
      if (File.Exists(filePath) is false)
      {
         throw new FileNotFoundException("Command file not found.", filePath);
      }

      // Every loaded command is tagged General whatever the file holds. An empty file and a file
      // whose lines all fail parsing both end in the exception below.
      var commands = SensorCommand.ParseFromLines(await File.ReadAllLinesAsync(filePath), CommandRole.General);
      if (commands.Length == 0)
      {
         throw new InvalidOperationException("No valid commands found in file.");
      }

      return commands;
   }
}
