using System;
using System.Collections.Generic;

namespace GenerateurLicence.Licensing;

/// <summary>Données du formulaire de l'interface avant signature ou enregistrement.</summary>
public class LicenseRequest
{
    public string MachineId { get; set; } = "";
    public string ApplicationCode { get; set; } = "";
    public List<OptionSelectionnee> Options { get; set; } = new();
    public DateOnly Expiry { get; set; }
    /// <summary>Période de grâce, en jours, après l'expiration de la licence.</summary>
    public int GraceJours { get; set; } = 30;
    public string CustomerName { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public string CustomerTelephone { get; set; } = "";
    public string CustomerVille { get; set; } = "";

    /// <summary>Formulation canonique des options, utilisée lors de la signature de la licence.</summary>
    public string OptionsSerialisees => LicenseOptionsFormat.Serialiser(Options);
}
