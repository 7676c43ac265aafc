using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using GenerateurLicence.Licensing;

namespace GenerateurLicence.Data;

/// <summary>Demande de licence reçue par email, en attente de confirmation du demandeur.</summary>
public class PendingLicenseRequest
{
    public string MachineId { get; set; } = "";
    public string RequesterEmail { get; set; } = "";
    public string MessageUid { get; set; } = "";
    /// <summary>
    /// No initialiser; if never set it is serialised as DateTime.MinValue.
    /// </summary>
    public DateTime ReceivedAt { get; set; }
    public bool EmailConfirme { get; set; }
    public string ClientNom { get; set; } = "";
    public string ClientVille { get; set; } = "";
    public string ClientTelephone { get; set; } = "";
    public string ClientEmail { get; set; } = "";
    public string ApplicationCode { get; set; } = "";

    /// <summary>Options choisies par le demandeur.</summary>
    public Dictionary<string, string> OptionsChoisies { get; set; } = new();

    /// <summary>
    /// JetonControle and DateEnvoiControle are persisted with the request; CoordonneesDivergentes
    /// is not, so it reads false after every load and has to be set again.
    /// </summary>
    public string JetonControle { get; set; } = "";
    /// <summary>Date d'envoi du contrôle ; null tant qu'il n'a pas été envoyé.</summary>
    public DateTime? DateEnvoiControle { get; set; }
    /// <summary>True si les coordonnées reçues différaient ; non persisté.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CoordonneesDivergentes { get; set; }
}

public class PendingRequestsStore
{
    private const string Cle = "PendingRequests";
    private readonly GllfDonneeClient _client;
    public PendingRequestsStore(GllfDonneeClient client) => _client = client;

    /// <summary>
    /// One malformed entry makes the load fail with InvalidDataException rather than return an
    /// empty list, which a SaveAsync that follows would store over every request.
    /// </summary>
    public async Task<List<PendingLicenseRequest>> LoadAsync()
    {
        var json = await _client.ObtenirAsync(Cle);
        if (string.IsNullOrEmpty(json)) return new List<PendingLicenseRequest>();
        try { return JsonSerializer.Deserialize<List<PendingLicenseRequest>>(json) ?? new List<PendingLicenseRequest>(); }
        catch (JsonException ex) { throw new InvalidDataException("Liste des demandes en attente illisible : " + ex.Message, ex); }
    }

    /// <summary>
    /// Serialises and stores the complete list under the "PendingRequests" key, replacing the
    /// previous value.
    /// </summary>
    public Task SaveAsync(List<PendingLicenseRequest> items)
        => _client.DefinirAsync(Cle, JsonSerializer.Serialize(items));
}
