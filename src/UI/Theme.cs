/*
 * Holds shared colours and fonts for the Windows Forms dialogs and builds styled controls from
 * them. Colours and fonts are single static instances used by every caller, while each factory
 * call returns a new Button or Panel, so the caller still sets width, position and click handlers.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GenerateurLicence.UI;

/// <summary>Couleurs, polices et boutons partagés par les boîtes de dialogue Windows Forms (mêmes
/// couleurs de texte que <c>ThemeWpf</c>).</summary>
public static class Theme
{
    public static readonly Color Background = Color.White;
    public static readonly Color TextDark = Color.FromArgb(0x2B, 0x2B, 0x2B);
    public static readonly Color TextGray = Color.FromArgb(0x6E, 0x6E, 0x6E);
    public static readonly Color Purple = Color.FromArgb(0x5B, 0x2C, 0x83);

    public static readonly Font FontLabel = new("Segoe UI", 9.75f);
    public static readonly Font FontTitle = new("Segoe UI", 14f, FontStyle.Bold);
    public static readonly Font FontSubtitle = new("Segoe UI", 9.75f, FontStyle.Italic);

    /// <summary>
    /// Purple fill, white text and no border. Height is fixed at 34 pixels; the width is left to
    /// the caller.
    /// </summary>
    public static Button PrimaryButton(string text) => new()
    {
        Text = text, Height = 34, Font = FontLabel, FlatStyle = FlatStyle.Flat,
        BackColor = Purple, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }
    };

    /// <summary>
    /// Same height and font as PrimaryButton, but with a white fill, dark text and a grey border.
    /// </summary>
    public static Button SecondaryButton(string text) => new()
    {
        Text = text, Height = 34, Font = FontLabel, FlatStyle = FlatStyle.Flat,
        BackColor = Background, ForeColor = TextDark, FlatAppearance = { BorderColor = TextGray }
    };

    /// <summary>Bandeau de couleur en haut de la fenêtre.</summary>
    public static Panel TopBar(int height) => new() { Dock = DockStyle.Top, Height = height, BackColor = Purple };
}
