/*
 * Keeps confirmed requester addresses as a JSON list under one key. EstVerifieeAsync and
 * MarquerVerifieeAsync each reload the full list, and MarquerVerifieeAsync saves it back only when
 * it adds an address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GenerateurLicence.Licensing;

namespace GenerateurLicence.Data;

/// <summary>Email demandeur ayant confirmé sa demande de licence.</summary>
public class VerifiedEmail
{
    public string Email { get; set; } = "";
    public DateTime DateValidation { get; set; }
}

public class VerifiedEmailsStore
{
    private const string Cle = "VerifiedEmails";
    private readonly GllfDonneeClient _client;
    public VerifiedEmailsStore(GllfDonneeClient client) => _client = client;

    public async Task<List<VerifiedEmail>> LoadAsync()
    {
        var json = await _client.ObtenirAsync(Cle);
        if (string.IsNullOrEmpty(json)) return new List<VerifiedEmail>();
        // Unreadable JSON throws InvalidDataException, so MarquerVerifieeAsync cannot save a
        // one-entry list over the stored addresses.
        try { return JsonSerializer.Deserialize<List<VerifiedEmail>>(json) ?? new List<VerifiedEmail>(); }
        catch (JsonException ex) { throw new InvalidDataException("Liste des adresses vérifiées illisible : " + ex.Message, ex); }
    }

    public Task SaveAsync(List<VerifiedEmail> emails)
        => _client.DefinirAsync(Cle, JsonSerializer.Serialize(emails));

    public async Task<bool> EstVerifieeAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var emails = await LoadAsync();
        return emails.Any(v => v.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true only when an entry was added and saved; blank or already listed addresses
    /// return false without writing.
    /// </summary>
    public async Task<bool> MarquerVerifieeAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var emails = await LoadAsync();
        if (emails.Any(v => v.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return false;
        emails.Add(new VerifiedEmail { Email = email, DateValidation = DateTime.Now });
        await SaveAsync(emails);
        return true;
    }
}
