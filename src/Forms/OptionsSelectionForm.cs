/*
 * Shows a fixed modal dialog where the options of one application are ticked, values are picked
 * from drop-down lists, and the result goes back to the caller. The constructor splits options
 * into uncategorised ones and category groups, and sizes the scrolling grid with MesurerHauteur.
 * It then lays each group out through PlacerOptions, which records every check box and combo in
 * _controls and pre-ticks them from the current selection. Valider reads _controls back into
 * OptionsSelectionnees and closes with OK. MesurerHauteur repeats the layout loop's spacing
 * arithmetic, so the two must change together.
 */
using System.Drawing;
using System.Windows.Forms;
using GenerateurLicence.Data;
using GenerateurLicence.Licensing;
using GenerateurLicence.UI;

namespace GenerateurLicence.Forms;

public class OptionsSelectionForm : Form
{
    private const int Cols = 3;
    private const int ColWidth = 210;
    private const int RowHeight = 34;
    private const int HeaderHeight = 26;
    private const int PanelMaxHeight = 380;

    /// <summary>
    /// One entry per placed option, in display order. Valider walks this list, so the returned
    /// selection follows the on-screen order (uncategorised first, then groups), not the definition
    /// order. Valeur is null when the option takes no value.
    /// </summary>
    private readonly List<(ApplicationOption Option, CheckBox Check, ComboBox? Valeur)> _controls = new();
    private readonly Panel _grille;
    private readonly ToolTip _infoBulle = new();
    private readonly Button _btnValider = Theme.PrimaryButton("Valider");
    private readonly Button _btnAnnuler = Theme.SecondaryButton("Annuler");
    private readonly Label _lblInfo = new()
    {
        ForeColor = Color.Firebrick, Font = Theme.FontLabel, AutoSize = false
    };

    /// <summary>
    /// Set only by Valider; after Cancel it keeps its initial empty list rather than the selection
    /// passed in.
    /// </summary>
    public List<OptionSelectionnee> OptionsSelectionnees { get; private set; } = new();

    public OptionsSelectionForm(ApplicationDefinition application, List<OptionSelectionnee> selectionActuelle)
    {
        Text = "Options — " + application.Nom;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        // Regroupement : les options sans catégorie d'abord (en tête), puis un en-tête
        // par groupe de catégorie. L'ordre des options à l'intérieur de chaque groupe suit l'ordre
        // de la définition de l'application.
        var sansCategorie = application.Options
            .Where(o => string.IsNullOrWhiteSpace(o.Categorie)).ToList();
        // GroupBy compares category strings exactly and keeps groups in order of first appearance,
        // so "Réseau" and "réseau" would produce two separate headers.
        var groupes = application.Options
            .Where(o => !string.IsNullOrWhiteSpace(o.Categorie))
            .GroupBy(o => o.Categorie)
            .Select(g => (Categorie: g.Key, Options: g.ToList()))
            .ToList();

        int grilleLargeur = Cols * ColWidth;
        // The content height is capped at 380 pixels; taller content scrolls inside the panel
        // because AutoScroll is on.
        int hauteurGrille = Math.Min(
            MesurerHauteur(sansCategorie.Count, groupes.Select(g => g.Options.Count).ToList()),
            PanelMaxHeight);
        // Three 210-pixel columns make the grid 630 wide, so the form is 678 wide and the 440
        // minimum never applies with these constants.
        int formW = Math.Max(440, grilleLargeur + 48);
        ClientSize = new Size(formW, 128 + hauteurGrille + 90);

        Controls.Add(Theme.TopBar(56));

        var lblTitre = new Label
        {
            Text = application.Nom, Font = Theme.FontTitle, ForeColor = Theme.TextDark,
            AutoSize = true, Left = 24, Top = 66
        };
        Controls.Add(lblTitre);

        var lblAide = new Label
        {
            Text = "Cochez les options a activer pour cette licence.", Font = Theme.FontSubtitle,
            ForeColor = Theme.TextGray, AutoSize = true, Left = 24, Top = 96
        };
        Controls.Add(lblAide);

        _grille = new Panel { BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Background, AutoScroll = true };
        _grille.Left = 24;
        _grille.Top = 128;
        _grille.Width = formW - 48;
        _grille.Height = hauteurGrille;
        Controls.Add(_grille);

        if (application.Options.Count == 0)
        {
            _grille.Controls.Add(new Label
            {
                Text = "Aucune option definie pour cette application.", Font = Theme.FontLabel,
                ForeColor = Theme.TextGray, AutoSize = true, Left = 12, Top = 12
            });
        }

        int y = 8;

        // Options sans catégorie : grille 3 colonnes en premier.
        y = PlacerOptions(sansCategorie, selectionActuelle, y);

        // Un en-tête + ses options en grille 3 colonnes par groupe de catégorie.
        foreach (var (categorie, options) in groupes)
        {
            // The gap is skipped only when nothing has been placed yet, that is when there are no
            // uncategorised options, matching the h > 8 test in MesurerHauteur.
            if (y > 8) y += 10; // petit espace visuel avant l'en-tête de catégorie
            var lblCategorie = new Label
            {
                Text = categorie, Font = new Font(Theme.FontLabel, FontStyle.Bold),
                ForeColor = Theme.Purple, AutoSize = true, Left = 8, Top = y
            };
            _grille.Controls.Add(lblCategorie);
            y += HeaderHeight;

            y = PlacerOptions(options, selectionActuelle, y);
        }

        int formRowY = _grille.Top + _grille.Height + 10;
        _lblInfo.Left = 24;
        _lblInfo.Top = formRowY;
        _lblInfo.Width = formW - 48;
        _lblInfo.Height = 30;
        Controls.Add(_lblInfo);
        formRowY += 36;

        // The two buttons split the width left after the margins and a 12-pixel gap: (678 - 48 -
        // 12) / 2 = 309.
        int btnWidth = (formW - 48 - 12) / 2;
        _btnValider.Left = 24;
        _btnValider.Top = formRowY;
        _btnValider.Width = btnWidth;
        Controls.Add(_btnValider);

        _btnAnnuler.Left = 24 + btnWidth + 12;
        _btnAnnuler.Top = formRowY;
        _btnAnnuler.Width = btnWidth;
        Controls.Add(_btnAnnuler);

        _btnValider.Click += (_, _) => Valider();
        _btnAnnuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
    }
    
    /// <summary>Calcule la hauteur nécessaire pour afficher la liste des catégories avec leurs options.</summary>
    private static int MesurerHauteur(int sansCategorieCount, List<int> taillesGroupes)
    {
        // Example: 4 uncategorised options and one group of 5 give 8 + 2×34 = 76, then a 10 gap, a
        // 26 header and 2×34 bring it to 180, returned as 188. No options at all still return 50.
        int h = 8;
        h += (int)Math.Ceiling(sansCategorieCount / (double)Cols) * RowHeight;
        foreach (var taille in taillesGroupes)
        {
            if (h > 8) h += 10;
            h += HeaderHeight;
            h += (int)Math.Ceiling(taille / (double)Cols) * RowHeight;
        }
        return Math.Max(h + 8, 50);
    }

    /// <summary>
    /// Place un groupe d'options en grille <see cref="Cols"/> colonnes, à partir de
    /// <paramref name="startY"/>. Remplit les colonnes par ligne (0,1,2 / 0,1,2 / …).
    /// Retourne l'ordonnée (Y) juste après le dernier rang de cette grille.
    /// </summary>
    private int PlacerOptions(
        List<ApplicationOption> options,
        List<OptionSelectionnee> selectionActuelle,
        int startY)
    {
        for (int i = 0; i < options.Count; i++)
        {
            var opt = options[i];
            // Row-major fill: index 4 lands in column 1, row 1, at x = 218 and y = startY + 34.
            int col = i % Cols;
            int row = i / Cols;
            int x = 8 + col * ColWidth;
            int yRow = startY + row * RowHeight;

            // Libellé affiché : on privilégie NomCourt pour garder les cellules étroites,
            // le nom complet (Nom) est disponible en info-bulle pour les longues descriptions.
            string libelle = string.IsNullOrWhiteSpace(opt.NomCourt) ? opt.Nom : opt.NomCourt;

            // A value-taking option narrows the box to 118 so the 72-wide combo placed at x + 120
            // fits inside the 194-pixel cell.
            var chk = new CheckBox
            {
                Text = libelle, Left = x, Top = yRow, Width = opt.RequiresValue ? 118 : 194, Height = 24,
                Font = Theme.FontLabel, ForeColor = Theme.TextDark, AutoSize = false
            };
            _grille.Controls.Add(chk);

            // The tooltip carries the full name only when the cell displays NomCourt instead of
            // Nom.
            if (!string.IsNullOrWhiteSpace(opt.Nom) && !opt.Nom.Equals(libelle, StringComparison.Ordinal))
                _infoBulle.SetToolTip(chk, opt.Nom);

            ComboBox? valeur = null;
            if (opt.RequiresValue)
            {
                valeur = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList, Left = x + 120, Top = yRow - 1,
                    Width = 72, Font = Theme.FontLabel
                };
                // DropDownList forbids free typing, so only ValeursPossibles entries can be
                // chosen. An empty list leaves the combo blank, and the option then cannot pass
                // Valider once checked.
                valeur.Items.AddRange(opt.ValeursPossibles.Cast<object>().ToArray());
                _grille.Controls.Add(valeur);
            }

            // Only the first prior selection with this code is used. A stored value absent from
            // ValeursPossibles leaves the option ticked but the combo blank.
            var precedent = selectionActuelle.FirstOrDefault(o => o.Code == opt.Code);
            if (precedent != null)
            {
                chk.Checked = true;
                if (valeur != null && !string.IsNullOrEmpty(precedent.Value))
                {
                    int idx = valeur.Items.IndexOf(precedent.Value);
                    if (idx >= 0) valeur.SelectedIndex = idx;
                }
            }

            _controls.Add((opt, chk, valeur));
        }

        // A partial last row counts as a full one, so 5 options use 2 rows; zero options return
        // startY unchanged.
        int lignesConsommees = (int)Math.Ceiling(options.Count / (double)Cols);
        return startY + lignesConsommees * RowHeight;
    }

    private void Valider()
    {
        var resultat = new List<OptionSelectionnee>();
        foreach (var (opt, chk, valeur) in _controls)
        {
            if (!chk.Checked) continue;

            if (opt.RequiresValue)
            {
                // The first checked option lacking a value stops validation with a message. The
                // dialog stays open and OptionsSelectionnees keeps its previous value.
                if (valeur == null || valeur.SelectedItem == null)
                {
                    _lblInfo.Text = "Choisissez une valeur pour \"" + opt.Nom + "\".";
                    return;
                }
                resultat.Add(new OptionSelectionnee(opt.Code, valeur.SelectedItem.ToString()));
            }
            else
            {
                // Options without a value are stored with an empty string, which ResumeCourt then
                // shows without parentheses.
                resultat.Add(new OptionSelectionnee(opt.Code, ""));
            }
        }

        OptionsSelectionnees = resultat;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Résumé court des options pour affichage dans la liste (non utilisé pour la licence en soi).</summary>
    public static string ResumeCourt(ApplicationDefinition application, List<OptionSelectionnee> options, int maxAffichees = 3)
    {
        if (options.Count == 0) return "Aucune option";

        var libelles = options.Select(o =>
        {
            // Codes missing from the definition are shown as the raw code instead of a name.
            var def = application.Options.FirstOrDefault(d => d.Code == o.Code);
            string nom = def?.Nom ?? o.Code;
            return string.IsNullOrEmpty(o.Value) ? nom : $"{nom} ({o.Value})";
        }).ToList();

        if (libelles.Count <= maxAffichees)
            return string.Join(", ", libelles);

        // Example: five options with the default limit give the first three labels plus " (+2
        // autres)"; a single leftover gives " (+1 autre)".
        int reste = libelles.Count - maxAffichees;
        return string.Join(", ", libelles.Take(maxAffichees)) + $" (+{reste} autre" + (reste > 1 ? "s" : "") + ")";
    }
}
