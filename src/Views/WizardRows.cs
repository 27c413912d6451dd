using System.ComponentModel;
using TalsaVel.Model;

namespace TalsaVel.Views;

/// <summary>Une colonne du bloc, telle que la grille de l'assistant la montre et la modifie.</summary>
public sealed class FieldRow
{
    public string Property { get; set; } = "";
    public string Display { get; set; } = "";
    public Aggregate Aggregate { get; set; }
    public string? NumberFormat { get; set; }
    public int Offset { get; set; }
}

/// <summary>La pastille d'une étape de l'assistant ; celle de l'étape en cours est mise en valeur.</summary>
public sealed class StepChip : INotifyPropertyChanged
{
    private bool _current;

    public string Label { get; init; } = "";

    public bool Current
    {
        get => _current;
        set
        {
            if (_current == value) return;
            _current = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Un agrégat proposé dans la grille des champs, avec son libellé.</summary>
public sealed record AggregateChoice(Aggregate Value, string Label);

/// <summary>Une ligne de l'aperçu : le texte de chaque cellule, dans l'ordre des champs.</summary>
public sealed class PreviewRow
{
    public string[] Cells { get; init; } = [];
}
