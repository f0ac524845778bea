/*
 * Mutable holders for one armament's slot, name, formation, inscriptions, attribute lines and a
 * confidence value; ToModel copies an inscription into the stored model type.
 */
namespace RokAccountNotes.Services;

public sealed class ArmamentScanResult
{
    /// <summary>
    /// Strings and lists start empty rather than null, so readers need no null checks.
    /// </summary>
    public string SlotKey { get; set; } = "";
    public string SlotLabel { get; set; } = "";
    public string Name { get; set; } = "";
    public string Formation { get; set; } = "";
    public List<ArmamentInscriptionScan> Inscriptions { get; set; } = new();
    public List<string> Attributes { get; set; } = new();
    public double Confidence { get; set; }
}

public sealed class ArmamentInscriptionScan
{
    public string Name { get; set; } = "";
    public string ImagePngBase64 { get; set; } = "";

    public Models.ArmamentInscription ToModel() => new() { Name = Name, ImagePngBase64 = ImagePngBase64 };
}
