/*
 * Transfer kinds with explicit numbers 0 to 3, which stay fixed if members are reordered.
 */
using System.Text.Json.Serialization;

namespace RokAccountNotes.Services;

public enum EquipmentTransferKind { Equipment = 0, Formation = 1, EquipmentPiece = 2, Armament = 3 }
