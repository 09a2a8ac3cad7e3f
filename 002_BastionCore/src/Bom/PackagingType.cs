namespace Bastion.Core.Bom;

/// <summary>
/// Technical packaging and tray arrangement type.
/// </summary>
public enum PackagingType
{
    /// <summary>
    /// Order sets the underlying integer values; appending is safer than inserting if values are
    /// persisted.
    /// </summary>
    CutTape,
    TapeAndReel,
    Tube,
    Tray,
    Bulk
}
