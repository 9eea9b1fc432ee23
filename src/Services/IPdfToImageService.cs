namespace TixView.Services;

public interface IPdfToImageService
{
    /// <summary>
    /// Borra las imágenes de páginas que dejaron ejecuciones anteriores en la caché de la app.
    /// </summary>
    void CleanOldImages();
}
