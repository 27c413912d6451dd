namespace TalsaVel.Data;

/// <summary>
/// Ligne ramenée d'une source pour un bloc.
/// </summary>
public sealed class ReportRow
{
	/// <summary>Valeurs de la ligne (index 0 = premier élément).</summary>
	public required IReadOnlyList<object?> Items { get; init; }

	/// <summary>
	/// Clé de groupe de cette ligne, ou <c>null</c> si la ligne n'est pas regroupée.
	/// </summary>
	public object? Key { get; init; }

	/// <summary>Élément le plus à gauche du bloc courant.</summary>
	public object? First => Items[0];
	/// <summary>Élément le plus à droite du bloc courant.</summary>
	public object? Last => Items[^1];
}

/// <summary>
/// Projection du bloc : les lignes ramenées de la source. En cas d'échec, le motif est
/// porté par <see cref="Error"/>.
/// </summary>
public sealed class SelectionResult
{
	/// <summary>
	/// Null means success; any message marks the result failed.
	/// </summary>
	public string? Error { get; init; }
	public bool Ok => Error is null;
	/// <summary>
	/// Set independently of Rows, so it need not equal Rows.Count.
	/// </summary>
	public int Matched { get; init; }

	/// <summary>
	/// Lignes ramenées pour le bloc.
	/// </summary>
	public IReadOnlyList<ReportRow> Rows { get; init; } = Array.Empty<ReportRow>();

}
