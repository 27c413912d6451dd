/*
 * Checks that CellStyleSpec.Parse and Write round-trip a full style text, and that Parse drops
 * unknown keys and unreadable values, reads a decimal comma, upper-case keys and "oui", caps
 * retrait at 15, and gives null when nothing readable is left.
 */
using System.Drawing;
using TalsaVel.Engine;

namespace TalsaVel.Tests;

public class CellStyleSpecTests
{
    [Fact]
    public void Parse_et_Write_se_relisent()
    {
        const string texte = "police=Calibri Light;corps=9.5;gras=0;italique=1;texte=#3C0B20;fond=#BFBFBF;retrait=2";

        var charte = CellStyleSpec.Parse(texte);

        Assert.Equal(Color.FromArgb(60, 11, 32), charte.Fore);
        Assert.False(charte.Bold);
        Assert.Equal(texte, charte.Write());
    }

    [Fact]
    public void Parse_ignore_l_illisible_plafonne_le_retrait_et_lit_la_virgule()
    {
        var charte = CellStyleSpec.Parse("couleur=rouge; corps = 9,5 ;GRAS=oui;fond=#FFF;texte=;retrait=40;=1;italique");

        Assert.Equal("corps=9.5;gras=1;retrait=15", charte.Write());
        Assert.Null(CellStyleSpec.Parse("couleur=rouge;fond=#12;corps=-3;retrait=-1"));
        Assert.Null(CellStyleSpec.Parse(" "));
    }
}
