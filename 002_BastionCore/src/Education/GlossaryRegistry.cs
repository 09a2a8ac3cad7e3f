/*
 * Holds a fixed list of glossary term and definition pairs, built once when the class is first
 * used and never changed afterwards. All hands out that list as it stands, and Search filters it
 * by a case-insensitive substring of either the term or the definition. Search then ranks term
 * matches ahead of definition-only matches while keeping the list's own order inside each group.
 * Neither member keeps any state between calls, so both can be called in any order and from any
 * caller.
 */
namespace Bastion.Core.Education;

/// <summary>
/// Short definitions of the terms the built-in lessons lean on, so a reader can look one up
/// without opening the lesson that uses it. Kept in alphabetical order, which is the order shown.
/// </summary>
public static class GlossaryRegistry
{
    /// <summary>
    /// Array.AsReadOnly wraps the array instead of copying it, so callers holding All or a
    /// blank-query Search result cannot add, remove or replace entries through the returned list.
    /// The order written here is the order every caller sees, because nothing re-sorts the entries;
    /// a new term has to be placed at its alphabetical position by hand.
    /// </summary>
    private static readonly IReadOnlyList<GlossaryEntry> s_entries = Array.AsReadOnly(new GlossaryEntry[]
    {
        new("555 timer", "An IC that combines two comparators, a flip-flop and a discharge transistor to make astable oscillators or monostable one-shot pulses set by an RC network."),
        new("AC (alternating current)", "Current that reverses direction periodically, usually as a sine wave described by its frequency and amplitude."),
        new("Ampere (A)", "The unit of current: one coulomb of charge passing a point per second."),
        new("Astable", "A circuit with no stable state that keeps switching on its own, producing a square wave; a 555 in astable mode is a clock."),
        new("BJT (bipolar junction transistor)", "A current-controlled transistor: a small base current lets a collector current about β times larger flow."),
        new("Breakdown voltage", "The reverse voltage at which a junction starts to conduct heavily; a Zener diode is built to work there."),
        new("Capacitance", "How much charge a component stores per volt, C = Q / V, measured in farads."),
        new("CMOS", "Logic built from complementary P- and N-channel MOSFET pairs; it draws current mainly while switching."),
        new("Comparator", "A circuit whose output switches high or low depending on which of its two inputs is larger."),
        new("Conventional current", "Current taken to flow from + to -, opposite to the actual drift of electrons."),
        new("Coulomb (C)", "The unit of charge, about 6.242 × 10^18 electrons."),
        new("DC (direct current)", "Current that flows in one direction at a steady value."),
        new("Decoupling capacitor", "A small capacitor placed next to an IC's supply pin to supply fast current spikes and short high-frequency noise to ground."),
        new("Dielectric", "The insulating layer between a capacitor's plates; its permittivity sets how much charge the capacitor holds."),
        new("Diode", "A PN junction that conducts in one direction (forward bias) and blocks in the other (reverse bias)."),
        new("Duty cycle", "The fraction of each period a pulse signal spends high, in percent; it sets the average power delivered by PWM."),
        new("EMF (electromotive force)", "The voltage a source such as a battery or generator produces by doing work on charges."),
        new("Farad (F)", "The unit of capacitance: one coulomb stored per volt."),
        new("Flyback diode", "A diode across an inductive load that gives the coil's current a path when it is switched off, absorbing the voltage spike."),
        new("Forward voltage", "The voltage a diode or LED drops while conducting: about 0.7 V for silicon, 1.8-3.3 V for LEDs."),
        new("Frequency", "How many cycles a periodic signal completes per second, in hertz; the inverse of the period."),
        new("Gain", "The ratio of an amplifier's output to its input, for voltage, current or power."),
        new("GPIO", "A general-purpose input/output pin of a microcontroller that firmware can read or drive."),
        new("Ground (GND)", "The node chosen as the 0 V reference for all measurements and the common return path for current."),
        new("Henry (H)", "The unit of inductance: one volt induced per ampere-per-second change in current."),
        new("I2C", "A two-wire bus (SDA data, SCL clock) with open-drain lines and pull-up resistors, where devices are picked by address."),
        new("Impedance", "Opposition to AC current, combining resistance and reactance; measured in ohms and dependent on frequency."),
        new("Inductance", "A component's opposition to changes in current, stored as energy in a magnetic field, V = L × dI/dt."),
        new("Kirchhoff's current law (KCL)", "The currents entering a node add up to the currents leaving it: charge is conserved."),
        new("Kirchhoff's voltage law (KVL)", "The voltages around any closed loop add up to zero: energy is conserved."),
        new("LED", "A light-emitting diode: a junction that emits photons when forward current flows; it needs a series resistor to limit that current."),
        new("Logic gate", "A circuit that computes a Boolean function (AND, OR, NOT, NAND, NOR, XOR) of its digital inputs."),
        new("MOSFET", "A voltage-controlled transistor: the gate voltage opens a channel between drain and source with almost no gate current."),
        new("Node", "A point in a circuit where two or more components connect; everything on one node has the same voltage."),
        new("Ohm (Ω)", "The unit of resistance: one volt drives one ampere through one ohm."),
        new("Ohm's law", "V = I × R: the voltage across a resistance equals the current through it times the resistance."),
        new("Op-amp (operational amplifier)", "A high-gain differential amplifier; with negative feedback its inputs sit at the same voltage and draw no current (the golden rules)."),
        new("Oscilloscope", "An instrument that plots voltage against time, showing waveform shape, period, amplitude and noise."),
        new("Power", "The rate of energy transfer, P = V × I, in watts; a resistor turns it into heat."),
        new("Pull-up resistor", "A resistor from a signal line to the supply that holds the line high while nothing drives it low."),
        new("PWM (pulse-width modulation)", "Switching a signal on and off fast and varying the duty cycle to control average voltage or power."),
        new("Reactance", "The frequency-dependent opposition of a capacitor (1 / 2πfC) or inductor (2πfL) to AC current."),
        new("Resistance", "Opposition to current flow that turns electrical energy into heat, measured in ohms."),
        new("Resonance", "The frequency f = 1 / (2π√(LC)) at which an LC circuit's inductive and capacitive reactances cancel."),
        new("RMS (root mean square)", "The DC-equivalent value of a varying signal; for a sine wave it is the peak divided by √2."),
        new("Short circuit", "A near-zero-resistance path across a source that lets a very large current flow."),
        new("Shunt resistor", "A small precise resistor in the current path; the voltage across it measures the current."),
        new("Time constant (τ)", "τ = R × C (or L / R): the time for a charging circuit to cover 63% of the way to its final value."),
        new("Voltage", "The potential difference between two points: the energy per coulomb that pushes charge, in volts."),
        new("Voltage divider", "Two resistors in series whose midpoint gives Vout = Vin × R2 / (R1 + R2)."),
        new("Zener diode", "A diode made to conduct at a precise reverse breakdown voltage, used to clamp or regulate a voltage."),
    });

    /// <summary>
    /// Returns the same wrapper instance on every call, with no copy, so two callers comparing
    /// references get the same object.
    /// </summary>
    public static IReadOnlyList<GlossaryEntry> All => s_entries;

    /// <summary>
    /// Substring match on term and definition, ignoring case. Entries whose term matches come
    /// before those that only mention the word in their definition. A blank query returns all.
    /// </summary>
    public static IReadOnlyList<GlossaryEntry> Search(string? query)
    {
        // A null, empty or whitespace-only query returns the shared list itself rather than a
        // filtered copy, so the caller gets every entry in alphabetical order, exactly as All
        // gives them.
        if (string.IsNullOrWhiteSpace(query)) return s_entries;
        // Trimming lets " ohm " match like "ohm", but inner spaces stay, so "ohm law" finds
        // nothing because "Ohm's law" has an apostrophe where the query has a space.
        string q = query.Trim();
        // OrderBy is a stable sort, so each rank group keeps the alphabetical order of the array.
        // For the query "diode", the terms "Diode", "Flyback diode" and "Zener diode" rank 0.
        // "Breakdown voltage", "Forward voltage" and "LED" rank 1, because they only mention the
        // word in their definitions, so they come after the three term matches. ToList makes a new
        // list on each call, which is empty when nothing matches. The term test runs in both the
        // filter and the sort key, so any change to how a term matches must be made in both places
        // or the ranking will disagree with the filter.
        return s_entries
            .Where(e => e.Term.Contains(q, StringComparison.OrdinalIgnoreCase) || e.Definition.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Term.Contains(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToList();
    }
}
