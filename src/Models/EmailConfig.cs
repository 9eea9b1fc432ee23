namespace TixView.Models;

/// <summary>
/// Una cuenta de correo guardada por ConfigService; el nombre es su clave.
/// </summary>
public class EmailConfig
{
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 993;
    public bool UseSSL { get; set; } = true;
    // "IMAP" o "POP3"
    public string Protocol { get; set; } = "IMAP";
    public bool IsOAuth { get; set; }
    public string OAuthToken { get; set; } = string.Empty;
    public bool CertificateNameNotMatch { get; set; }
    public string FromFilter { get; set; } = string.Empty;
    public string SubjectFilter { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
