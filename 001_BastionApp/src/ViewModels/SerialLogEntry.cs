using System;
using Bastion.Core;
using Bastion.Simulation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace Bastion.App.ViewModels;

/// <summary>
/// One serial monitor log entry: when it happened, whether it was sent or received, its text and its hex form.
/// </summary>
public record SerialLogEntry(DateTime Timestamp, bool IsTx, string Text, string HexRepresentation);
