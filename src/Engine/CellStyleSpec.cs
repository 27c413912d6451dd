using System;
using System.Collections.Generic;
using DevExpress.Spreadsheet;

namespace TalsaVel.Engine
{
    /// <summary>
    /// Charte typographique d'un tableau de bord :
    ///
    ///   police=Calibri Light;corps=9;gras=0;italique=1;texte=#3C0B20;fond=#BFBFBF;retrait=2
    ///
    /// Toutes les clés sont optionnelles : une propriété absente laisse la mise en forme
    /// de la cellule intacte. C'est ce qui permet de ne poser la charte que là où elle est voulue.
    ///
    /// Seul le retrait se porte sur une cellule à part ; les autres propriétés s'appliquent
    /// à toute la plage.
    /// </summary>
    public sealed class CellStyleSpec
    {
        public string Font      { get; init; }
        public double? Size     { get; init; }
        public bool?  Bold      { get; init; }
        public bool?  Italic    { get; init; }
        public System.Drawing.Color? Fore { get; init; }
        public System.Drawing.Color? Back { get; init; }
        public int? Indent      { get; init; }

        /// <summary>
        /// A spec is empty only when every key is absent; Parse returns null rather than an empty
        /// spec, so callers test for null alone.
        /// </summary>
        public bool IsEmpty => Font == null && Size == null && Bold == null && Italic == null
                            && Fore == null && Back == null && Indent == null;

        /// <summary>Sérialise la charte sous la forme lue par <see cref="Parse"/>.</summary>
        public string Write()
        {
            var p = new List<string>();
            if (!string.IsNullOrWhiteSpace(Font))  p.Add("police=" + Font);
            // Invariant culture keeps the decimal point, so 10.5 is written as "corps=10.5" and
            // reads back the same on any machine.
            if (Size.HasValue)                     p.Add("corps=" + Size.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (Bold.HasValue)                     p.Add("gras=" + (Bold.Value ? 1 : 0));
            if (Italic.HasValue)                   p.Add("italique=" + (Italic.Value ? 1 : 0));
            if (Fore.HasValue)                     p.Add("texte=" + Hex(Fore.Value));
            if (Back.HasValue)                     p.Add("fond=" + Hex(Back.Value));
            if (Indent.HasValue)                   p.Add("retrait=" + Indent.Value);
            return string.Join(";", p);
        }

        /// <summary>
        /// Lit une charte. Tolérant par construction : une clé inconnue ou une valeur
        /// illisible est ignorée.
        /// Retourne null quand le texte ne porte aucune charte exploitable.
        /// </summary>
        public static CellStyleSpec Parse(string texte)
        {
            if (string.IsNullOrWhiteSpace(texte)) return null;

            string font = null;
            double? size = null;
            bool? bold = null, italic = null;
            System.Drawing.Color? fore = null, back = null;
            int? indent = null;

            foreach (var partie in texte.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = partie.IndexOf('=');
                // Parts without "=" or with an empty key are skipped, so "gras" or "=1" on their
                // own change nothing.
                if (eq <= 0) continue;

                var cle = partie.Substring(0, eq).Trim().ToLowerInvariant();
                var val = partie.Substring(eq + 1).Trim();
                // An empty value leaves the property unset rather than clearing it, so "police="
                // keeps the cell's current font.
                if (val.Length == 0) continue;

                switch (cle)
                {
                    case "police":  font = val; break;
                    // Zero or negative sizes are ignored; a comma decimal is accepted, so
                    // "corps=9,5" gives 9.5.
                    case "corps":   if (Nombre(val) is double d && d > 0) size = d; break;
                    // Any text outside the listed true words reads as false, so "gras=yes" sets
                    // bold off rather than leaving it untouched.
                    case "gras":    bold = Vrai(val); break;
                    case "italique": italic = Vrai(val); break;
                    case "texte":   fore = Couleur(val); break;
                    case "fond":    back = Couleur(val); break;
                    // Negative indents are dropped and large ones capped, so "retrait=40" gives
                    // 15.
                    case "retrait": if (int.TryParse(val, System.Globalization.NumberStyles.Integer,
                                         System.Globalization.CultureInfo.InvariantCulture, out var r) && r >= 0)
                                         indent = Math.Min(r, 15); break;
                }
            }

            var spec = new CellStyleSpec
            {
                Font = font, Size = size, Bold = bold, Italic = italic, Fore = fore, Back = back, Indent = indent,
            };
            // A text whose keys were all unknown or unreadable yields null, the same as no text at
            // all.
            return spec.IsEmpty ? null : spec;
        }

        /// <summary>
        /// Applique la charte à une plage. <paramref name="indentColumn"/> sert uniquement au
        /// retrait : il se porte sur la première cellule des libellés, jamais sur les chiffres.
        /// </summary>
        public void ApplyTo(CellRange plage, CellRange indentColumn = null)
        {
            if (!string.IsNullOrWhiteSpace(Font)) plage.Font.Name      = Font;
            if (Size.HasValue)                    plage.Font.Size      = Size.Value;
            if (Bold.HasValue)                    plage.Font.Bold      = Bold.Value;
            if (Italic.HasValue)                  plage.Font.Italic    = Italic.Value;
            if (Fore.HasValue)                    plage.Font.Color     = Fore.Value;
            if (Back.HasValue)                    plage.FillColor      = Back.Value;
            // Indent is applied only when a target cell is given; without one the key is silently
            // ignored.
            if (Indent.HasValue && indentColumn != null)
                indentColumn.Alignment.Indent = Indent.Value;
        }

        private static double? Nombre(string v)
        {
            // Only sign and decimal point are allowed, so thousands separators and exponents make
            // the value unreadable.
            return double.TryParse(v.Replace(',', '.'),
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
        }

        private static bool Vrai(string v)
        {
            switch (v)
            {
                case "1": case "true": case "True": case "vrai": case "Vrai": case "oui": case "Oui":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>#RRGGBB.</summary>
        private static System.Drawing.Color? Couleur(string hex)
        {
            var h = hex.TrimStart('#');
            // Exactly six hex digits are required; "#FFF" or an eight-digit ARGB form returns
            // null. Alpha is always forced opaque.
            if (h.Length == 6 && int.TryParse(h,
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            {
                // Example: 0x3C0B20 gives R=60, G=11, B=32.
                return System.Drawing.Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            }
            return null;
        }

        private static string Hex(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
