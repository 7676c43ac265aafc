using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GenerateurLicence.WpfUI;

/// <summary>Ressources partagées par les fenêtres WPF de l'application.</summary>
public static class ThemeWpf
{
    private static BitmapImage? _logoFull;

    /// <summary>Logo complet, chargé depuis le dossier Assets (null si le fichier est absent).</summary>
    public static BitmapImage? LogoFull
    {
        get
        {
            // Loaded lazily and cached once found; while the file is absent, each access checks
            // the disk again and returns null.
            if (_logoFull is null)
            {
                var chemin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo_cymedor.png");
                if (File.Exists(chemin))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the pixels during EndInit, so the PNG is not locked while the
                    // application runs.
                    image.CacheOption = BitmapCacheOption.OnLoad; // libère le fichier aussitôt chargé
                    image.UriSource = new Uri(chemin, UriKind.Absolute);
                    image.EndInit();
                    _logoFull = image;
                }
            }

            return _logoFull;
        }
    }

    // Couleurs de texte d'état (succès/avertissement/erreur) et de texte courant.
    public static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(0x31, 0x8C, 0x2F));
    public static readonly SolidColorBrush OrangeDarkBrush = new(Color.FromRgb(0xCC, 0x79, 0x00));
    public static readonly SolidColorBrush ErrorBrush = new(Color.FromRgb(0xB2, 0x22, 0x22));
    public static readonly SolidColorBrush TextDarkBrush = new(Color.FromRgb(0x2B, 0x2B, 0x2B));
    public static readonly SolidColorBrush TextGrayBrush = new(Color.FromRgb(0x6E, 0x6E, 0x6E));
}
