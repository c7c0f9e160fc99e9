/*
 * Judges whether a path string is usable as a directory path by rejecting invalid path characters
 * and then trying to construct a DirectoryInfo.
 */
namespace Galdetix.LightningEye.Shared.Helpers;

public static class FileHelper
{
    public static bool IsValidDirectoryPath(string path)
    {
        var invalidChars = Path.GetInvalidPathChars();

        if (path.Any(x => invalidChars.Contains(x)))
        {
            return false;
        }

        DirectoryInfo? directory = null;

        try
        {
            directory = new DirectoryInfo(path);
        }
        catch (Exception)
        {
            //ignore
        }

        // Any exception from the constructor leaves directory null, so the result is false.
        return directory is not null;
    }
}
