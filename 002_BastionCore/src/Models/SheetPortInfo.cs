using System.Text.Json;
using Bastion.Core.Models;

namespace Bastion.Core.Models;

/// <summary>
/// Describes a named, directed port of a sheet and the child net it links to.
/// </summary>
public sealed record SheetPortInfo(string Name, string Direction, string ChildNetId);
