using System.Globalization;
using System.Windows;

namespace TalsaVel.Functions
{
    /// <summary>
    /// Copie une cellule de tableau de bord dans le presse-papiers et la reprend ailleurs, exactement comme un calcul.
    /// Le croisement s'y decrit par le tableau, la colonne et la rubrique : un texte colle tel quel perdrait la relation avec le tableau.
    /// </summary>
    public static class DashboardCellClipboard
    {
        /// <summary>Format du presse-papiers propre a l'application.</summary>
        public const string Format = "PelteTra.DashboardCell.v1";

        /// <summary>
        /// The unit separator is unlikely to appear in a dashboard, column or rubric name, so
        /// splitting on it recovers the three names unchanged.
        /// </summary>
        private const char Sep = '\x1F';

        /// <summary>Puts the cell on the clipboard. Returns false when the clipboard refused it.</summary>
        /// <param name="displayText">What to paste as plain text in another application ; the value by default.</param>
        public static bool Copy(DashboardCellRef cellule, string displayText = null)
        {
            try
            {
                // The value is written in invariant culture so that Read, which parses it
                // invariantly, gets the same number back on any machine.
                var payload = string.Join(Sep, cellule.Dashboard ?? "", cellule.Column ?? "", cellule.Rubric ?? "",
                    cellule.Value?.ToString(CultureInfo.InvariantCulture) ?? "");
                var obj = new DataObject();
                obj.SetData(Format, payload);
                // Repli en texte pour la VALEUR seule : un tableurs ou un logiciel bureautique colle ainsi la cellule
                // telle qu'elle apparait, a defaut de savoir qu'il peut y recoller la formule.
                obj.SetText(displayText ?? cellule.Value?.ToString("0.##", CultureInfo.CurrentCulture) ?? "");
                // copy: true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(obj, copy: true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>The cell on the clipboard, or null when it carries none.</summary>
        public static DashboardCellRef Read()
        {
            try
            {
                // Any clipboard failure, such as the clipboard being held open by another process,
                // yields null rather than an exception.
                if (!Clipboard.ContainsData(Format)) return null;
                if (Clipboard.GetData(Format) is not string raw) return null;
                var p = raw.Split(Sep);
                // Three parts are enough; a missing or unparsable value becomes null, so a cell
                // copied with no value still pastes as a formula.
                if (p.Length < 3) return null;
                return new DashboardCellRef(p[0], p[1], p[2],
                    p.Length > 3 && double.TryParse(p[3], NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null);
            }
            catch { return null; }
        }

        /// <summary>La formule qui matérialise la cellule, par exemple <c>=ValeurTableauDeBord("Tableau","Col","Rub")</c>.</summary>
        public static string ToFormula(DashboardCellRef cellule)
            => "=ValeurTableauDeBord(" +
               $"\"{Echapper(cellule.Dashboard)}\",\"{Echapper(cellule.Column)}\",\"{Echapper(cellule.Rubric)}\")";

        /// <summary>
        /// Inside a formula string a double quote is written twice, so a name like a"b becomes
        /// "a""b".
        /// </summary>
        private static string Echapper(string s) => (s ?? "").Replace("\"", "\"\"");
    }
}
