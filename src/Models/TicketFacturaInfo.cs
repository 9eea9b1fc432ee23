namespace TixView.Models;

/// <summary>
/// Un correo de la bandeja que puede contener un ticket o una factura.
/// </summary>
public class TicketFacturaInfo
{
    public MailKit.UniqueId Uid { get; set; }
    // Solo POP3: la clave con la que EmailService guarda el mensaje ya descargado
    public string? Pop3Uid { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    // EmailService escribe "Adjunto: nombre.pdf" cuando el correo trae un PDF
    public string PdfInfo { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string? HtmlBody { get; set; }
    public string? PdfUrl { get; set; }
    public bool HasPdf => PdfInfo?.StartsWith("Adjunto:", StringComparison.OrdinalIgnoreCase) == true;
    public bool HasPdfAndroid { get; set; }
}
