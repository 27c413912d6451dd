namespace TalsaVel.Storage;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Contrat de stockage des modèles XLSX : le designer liste, lit (octets) et écrit les modèles.
/// </summary>
public interface ITemplateStorage
{
    /// <summary>Libellé de l'emplacement affiché dans les dialogues du designer.</summary>
    string Description { get; }

    /// <summary>Liste les modèles de l'emplacement.</summary>
    Task<IReadOnlyList<TemplateEntry>> ListAsync(CancellationToken ct = default);

    /// <summary>Lit les octets du modèle désigné par <paramref name="entry"/>.</summary>
    Task<byte[]> ReadAsync(TemplateEntry entry, CancellationToken ct = default);

    /// <summary>Enregistre <paramref name="content"/> sous <paramref name="name"/>.</summary>
    Task<TemplateEntry> WriteAsync(TemplateEntry? existing, string name, byte[] content, CancellationToken ct = default);
}
