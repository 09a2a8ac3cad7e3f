namespace Bastion.App.ViewModels.Panels;

/// <summary>
/// One pin of the selected part as the Properties panel lists it: number, name and the net it
/// is wired to (null when unconnected, which the row shows as "NC").
/// </summary>
public sealed record PinRowItem(string Number, string Name, string? Net);
