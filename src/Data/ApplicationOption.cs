namespace GenerateurLicence.Data;

public class ApplicationOption
{
    /// <summary>
    /// When true, the dialog shows a drop-down of ValeursPossibles and refuses to validate until a
    /// value is chosen.
    /// </summary>
    public bool RequiresValue { get; set; }
    /// <summary>
    /// Matched by exact equality against OptionSelectionnee codes to restore a previous selection.
    /// </summary>
    public string Code { get; set; } = "";
    public string Nom { get; set; } = "";

    /// <summary>Libellé court optionnel affiché dans la grille multi-colonnes du formulaire.
    /// Si vide, le <see cref="Nom"/> est utilisé tel quel.</summary>
    public string NomCourt { get; set; } = "";

    /// <summary>
    /// Catégorie d'affichage (optionnelle). Si renseignée, l'option est regroupée
    /// sous un en-tête de catégorie dans la boîte de dialogue, pour les applications
    /// comptant beaucoup d'options. Sans catégorie : rendu «plat» comme avant.
    /// </summary>
    public string Categorie { get; set; } = "";
    public List<string> ValeursPossibles { get; set; } = new();
}
