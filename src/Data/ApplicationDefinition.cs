namespace GenerateurLicence.Data;

/// <summary>
/// Code is the key that CustomerRecord.ApplicationCode refers to.
/// </summary>
public class ApplicationDefinition
{
    public string Code { get; set; } = "";
    public string Nom { get; set; } = "";
    /// <summary>
    /// The order here sets the display order within each group of the options dialog.
    /// </summary>
    public List<ApplicationOption> Options { get; set; } = new();

    /// <summary>
    /// Indique si l'application utilise un certificat de signature (PFX/PEM).
    /// Défaut à <c>true</c>.
    /// </summary>
    public bool NecessiteCertificatSignature { get; set; } = true;
}
