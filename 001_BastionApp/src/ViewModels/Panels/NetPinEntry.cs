namespace Bastion.App.ViewModels.Panels;

/// <summary>One part pin on the selected net, as the net panel lists it.</summary>
public sealed record NetPinEntry(string Part, string Pin);
