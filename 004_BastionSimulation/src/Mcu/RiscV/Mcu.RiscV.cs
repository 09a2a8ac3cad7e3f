/*
 * Declares RvStop, a four-member enum, and no other code.
 */
using System.Text.Json;

namespace Bastion.Simulation.Mcu.RiscV;

public enum RvStop { Budget, Sleeping, Stalled, Halted }
