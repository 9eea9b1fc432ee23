/*
 * Deletes every PNG file directly inside the app's cache folder; subfolders are not searched.
 */
namespace TixView.Services;

public class PdfToImageService : IPdfToImageService
{
    public void CleanOldImages()
    {
        foreach (var image in Directory.EnumerateFiles(FileSystem.CacheDirectory, "*.png"))
        {
            File.Delete(image);
        }
    }
}
