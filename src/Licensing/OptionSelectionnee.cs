namespace GenerateurLicence.Licensing;

/// <summary>Option retenue pour une licence : son code et sa valeur éventuelle.</summary>
public record OptionSelectionnee(string Code, string Value = "");
