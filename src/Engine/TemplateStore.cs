// Template et marqueurs. Le template (blocs d'insertion + champs) est sauvegardé dans
// une feuille technique cachée du classeur ("@PelteTraDesign").

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DevExpress.Spreadsheet;
using TalsaVel.Model;

namespace TalsaVel.Engine;

/// <summary>
/// Lit/écrit le template dans une feuille technique cachée. La feuille est préfixée par un
/// caractère réservé (<c>@</c>) et exclue des feuilles de rapport.
/// </summary>
public static class TemplateStore
{
    /// <summary>
    /// The leading @ reserves the name so it is excluded from report sheets.
    /// </summary>
    public const string SheetName = "@PelteTraDesign";

    // Une cellule chaîne DevExpress plafonne à 32767 caractères : on découpe en blocs.
    private const int ChunkSize = 30000;

    /// <summary>
    /// Enums are written as names, so reordering enum members does not change stored templates;
    /// null properties are omitted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Lit le template du classeur ; un template vide s'il n'y en a pas.</summary>
    public static ReportTemplate Read(IWorkbook workbook)
    {
        var ws = workbook.Worksheets.FirstOrDefault(w => w.Name == SheetName);
        if (ws is null) return new ReportTemplate();

        var sb = new StringBuilder();
        // Chunks are read down column A until the first empty cell, so the JSON must fill
        // consecutive rows with no gap.
        for (var r = 0; ; r++)
        {
            var txt = ws.Cells[r, 0].Value.TextValue ?? "";
            if (txt.Length == 0) break;
            sb.Append(txt);
        }
        if (sb.Length == 0) return new ReportTemplate();
        // Any unreadable or invalid JSON yields an empty template rather than an exception.
        try { return JsonSerializer.Deserialize<ReportTemplate>(sb.ToString(), Json) ?? new ReportTemplate(); }
        catch { return new ReportTemplate(); } // template corrompu → repart vide, on ne bloque pas le rapport
    }

    /// <summary>Écrit le template dans la feuille technique (créée au besoin, masquée).</summary>
    public static void Write(IWorkbook workbook, ReportTemplate template)
    {
        // Created on first write if absent.
        var ws = workbook.Worksheets.FirstOrDefault(w => w.Name == SheetName)
                 ?? workbook.Worksheets.Add(SheetName);

        // Vide l'ancien contenu, au moins sur toute la plage utilisée.
        ws.Clear(ws.Range.FromLTRB(0, 0, 0, Math.Max(200, ws.GetUsedRange().BottomRowIndex + 1)));

        var json = JsonSerializer.Serialize(template, Json);
        var i = 0;
        // 30000-character chunks stay under the cell limit; a 65000-character JSON takes rows 0, 1
        // and 2 (30000, 30000, 5000).
        for (var pos = 0; pos < json.Length; pos += ChunkSize)
            ws.Cells[i++, 0].SetValue(json.Substring(pos, Math.Min(ChunkSize, json.Length - pos)));

        // Hidden on every write, including when the sheet already existed.
        ws.Visible = false; // feuille masquée : l'utilisateur n'y voit rien
    }

    /// <summary>La feuille est-elle technique (interne au designer) ?</summary>
    public static bool IsTechnical(Worksheet ws) => ws.Name == SheetName;

    /// <summary>Les feuilles de rapport (toutes sauf la technique).</summary>
    public static IEnumerable<Worksheet> ReportSheets(IWorkbook workbook)
        => workbook.Worksheets.Where(w => !IsTechnical(w));
}
