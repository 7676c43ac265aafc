namespace GenerateurLicence.WpfUI;

/// <summary>Élément à cocher de <see cref="UserRightsWindow"/> : code enregistré, texte affiché.</summary>
public class CheckableItem
{
    public string Code { get; set; } = "";
    public string Texte { get; set; } = "";
    public bool IsChecked { get; set; }
}
