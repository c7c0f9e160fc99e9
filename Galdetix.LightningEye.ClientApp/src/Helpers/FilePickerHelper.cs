using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Galdetix.LightningEye.ClientApp.Assets;

namespace Galdetix.LightningEye.ClientApp.Helpers;

/// <summary>
/// File dialogs of the main window, and opening a file's folder in the system file manager.
/// </summary>
public static class FilePickerHelper
{
    private static IStorageProvider? StorageProvider =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;

    /// <summary>
    /// Null when the dialog is cancelled or no window is open.
    /// </summary>
    public static async Task<IStorageFile?> PickSaveFileAsync(string suggestedFileName, string title)
    {
        if (StorageProvider is not { } provider)
            return null;

        return await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = Path.GetExtension(suggestedFileName).TrimStart('.'),
            ShowOverwritePrompt = true
        });
    }

    /// <summary>
    /// The local path of the chosen text file of sensor commands, or null when cancelled.
    /// </summary>
    public static async Task<string?> PickCommandFileAsync()
    {
        if (StorageProvider is not { } provider)
            return null;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Resources.General_LoadParameter,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Text") { Patterns = ["*.txt"] }, FilePickerFileTypes.All]
        });

        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    public static void OpenFolderInExplorer(string filePath)
    {
        var folder = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(folder))
            return;

        // A machine with no file manager registered just leaves the folder closed.
        try
        {
            Process.Start(new ProcessStartInfo { FileName = Uri.UnescapeDataString(folder), UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
