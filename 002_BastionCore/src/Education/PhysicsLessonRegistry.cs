/*
 * Keeps an ordered, in-memory catalog of electronics lessons and answers lookups on it by Id, by
 * component identifier and by free-text query. Field initializers fill the built-in lesson list
 * and the category list. The static constructor then merges in lessons from LessonContentLoader:
 * it copies study material onto built-ins with the same Id and appends lessons with new Ids.
 * RegisterOrUpdateLessons adds or replaces lessons at runtime, and both paths append categories
 * not yet listed. Every lookup reads the same shared list, so its order decides ties: earlier
 * lessons win component matches and come first among equal search results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bastion.Core.Education
{
    /// <summary>
    /// Static registry with no instances. All state lives in two static lists, and every public
    /// member reads or changes them directly.
    /// </summary>
    public static class PhysicsLessonRegistry
    {
        /// <summary>
        /// Master lesson list, in display and priority order. GetLessonForComponent returns the
        /// first lesson whose component ids match, so where an id appears in several lessons, the
        /// earlier lesson wins. SearchLessons returns matches in this order when scores tie. This
        /// initializer runs before the static constructor body, so the built-ins are already
        /// present when embedded lessons are merged in.
        /// </summary>
        private static readonly List<PhysicsLesson> s_lessons = new()
        {
            // 1. Fundamentals of Electricity
            new PhysicsLesson
            {
                // Ids are the join key for the whole registry. FindIndex, GetLessonById and the
                // hard-coded Ids in GetLessonForComponent all compare them case-insensitively.
                // Renaming a built-in Id makes the matching First call in GetLessonForComponent
                // throw InvalidOperationException, because First finds no element.
                Id = "voltage",
                Title = "Voltage: Electric Potential & Electromotive Force",
                Category = "Fundamentals of Electricity",
                GoverningLaw = "Electric Potential: V = W / Q (Joules per Coulomb)",
                KeyFormulas = new List<string> {
                    "1 Volt = 1 Joule / 1 Coulomb (1 V = 1 J/C)",
                    "V_AB = V_A - V_B (Potential Difference between two nodes)",
                    "E = -∇V (Electric Field is the gradient of potential)"
                },
                Summary = "Voltage (also called electromotive force or electric potential difference) is the electrical pressure that drives charged particles through a circuit. One volt represents the energy of one joule required to move one coulomb of charge.",
                DeepDive = "In an electric circuit, batteries or power supplies do work to separate positive and negative charges, establishing an electric field. When a conductive path connects two points of differing potential, electrons drift from the negative terminal (high electron concentration) to the positive terminal. By historical convention established by Benjamin Franklin, 'conventional current' is defined in the opposite direction (from positive to negative).",
                EngineeringRuleOfThumb = "Always define a clear 0V Ground reference. Voltage is always relative between two points; measuring 'voltage at a pin' actually measures the potential difference between that pin and Ground!",
                AssociatedComponentIds = new List<string> { "std:dc_voltage_source", "std:ac_voltage_source", "std:battery", "std:power_rail_5v", "std:power_rail_3v3", "std:power_rail_12v" },
                Keywords = new List<string> { "voltage", "potential", "electromotive", "emf", "battery", "vcc", "power", "source", "volts" }
            },
            new PhysicsLesson
            {
                Id = "current",
                Title = "Electric Current: Charge in Motion",
                Category = "Fundamentals of Electricity",
                GoverningLaw = "Current Definition: I = dQ / dt (Amperes)",
                KeyFormulas = new List<string> {
                    "1 Ampere = 1 Coulomb / 1 Second (1 A = 1 C/s)",
                    "Q = I × t (Charge = Current × Time)",
                    "I = n × q × A × v_d (Drift velocity relationship)"
                },
                Summary = "Electric current is the continuous rate of charge flow through a conductor cross-section. One ampere corresponds to approximately 6.242 × 10^18 electrons passing a given point every second.",
                DeepDive = "While individual electrons drift surprisingly slowly inside a copper wire (typically less than 1 millimeter per second), the electric field that pushes them propagates near the speed of light (~200,000 km/s in copper). This is why a light turns on almost instantaneously when a switch is flipped across a long wire.",
                EngineeringRuleOfThumb = "Never connect a voltage source directly across a wire without a load! Zero resistance causes current to spike toward infinity (short circuit), blowing fuses or burning traces.",
                AssociatedComponentIds = new List<string> { "std:current_source", "std:wire", "std:fuse" },
                Keywords = new List<string> { "current", "amps", "amperes", "charge", "coulomb", "drift", "electron", "flow" }
            },
            new PhysicsLesson
            {
                Id = "ground",
                Title = "Ground: Common Reference & Return Path",
                Category = "Fundamentals of Electricity",
                GoverningLaw = "Reference Definition: V_GND ≡ 0.000 V",
                KeyFormulas = new List<string> {
                    "V_node = V_node - V_GND",
                    "∑ I_return = ∑ I_source (Every current loop must close)"
                },
                Summary = "Ground serves as the universal 0V reference benchmark for all circuit measurements and the common return path for current flowing back to power sources.",
                DeepDive = "In circuit theory, Ground is an arbitrary node designated as 0V to make nodal equations solvable. In real physical hardware, there are three types of ground: Earth Ground (protective physical connection to the soil for safety), Chassis Ground (metal enclosure connection), and Signal Ground (quiet reference plane on a PCB). Poor grounding produces ground loops and noise.",
                EngineeringRuleOfThumb = "Current flows in loops! For every signal trace going out, high-frequency return current wants to flow directly beneath it on the ground plane to minimize loop inductance.",
                AssociatedComponentIds = new List<string> { "std:gnd", "std:earth_ground", "std:chassis_ground" },
                Keywords = new List<string> { "ground", "gnd", "earth", "reference", "0v", "chassis", "return" }
            },
            
            // 2. Circuit Laws & Analysis
            new PhysicsLesson
            {
                Id = "resistor_ohms_law",
                Title = "Resistors, Resistance & Ohm's Law",
                Category = "Circuit Laws & Analysis",
                GoverningLaw = "Ohm's Law: V = I × R (Georg Ohm, 1827)",
                KeyFormulas = new List<string> {
                    "V = I × R (Voltage = Current × Resistance)",
                    "I = V / R",
                    "R = V / I",
                    "P = V × I = I² × R = V² / R (Joule Heating Power in Watts)",
                    "R_series = R1 + R2 + R3...",
                    "1 / R_parallel = (1/R1) + (1/R2) + (1/R3)..."
                },
                Summary = "A resistor restricts the flow of electric current, creating a voltage drop proportional to the current flowing through it. It converts electrical energy directly into thermal heat according to Joule's law.",
                DeepDive = "Resistance arises from microscopic collisions between drifting conduction electrons and the vibrating atomic lattice of the resistive material (e.g. carbon film or metal oxide). The resistance of a uniform conductor is R = ρ × L / A, where ρ is material resistivity, L is length, and A is cross-sectional area.",
                EngineeringRuleOfThumb = "Wattage Rating: Always calculate P = I²R and select a resistor rated for at least 2× that wattage (derate by 50%) to keep components cool and prevent thermal drift!",
                AssociatedComponentIds = new List<string> { "std:resistor", "std:potentiometer", "std:trimpot", "std:pullup_resistor" },
                Keywords = new List<string> { "resistor", "resistance", "ohms", "ohm's law", "joule", "wattage", "power", "divider" }
            },
            new PhysicsLesson
            {
                Id = "voltage_divider",
                Title = "Voltage Dividers & Ratio Attenuation",
                Category = "Circuit Laws & Analysis",
                GoverningLaw = "Divider Equation: V_out = V_in × [ R2 / (R1 + R2) ]",
                KeyFormulas = new List<string> {
                    "V_out = V_in × (R2 / (R1 + R2))",
                    "I_quiescent = V_in / (R1 + R2)",
                    "R_Thevenin = (R1 × R2) / (R1 + R2)"
                },
                Summary = "A voltage divider uses two series resistors to produce an output voltage that is a predictable fraction of its input voltage. It is fundamental for sensor readouts, level shifting, and biasing.",
                DeepDive = "Because current through series elements is identical (I = Vin / (R1 + R2)), the voltage dropped across R2 is directly proportional to its share of total resistance. However, loading the output with a resistance R_load changes the effective resistance of the bottom leg to R2 || R_load, pulling the output voltage down unless buffered with an op-amp.",
                EngineeringRuleOfThumb = "Rule of 10: To avoid loading distortion without an op-amp buffer, ensure the downstream load resistance is at least 10× larger than R2!",
                AssociatedComponentIds = new List<string> { "std:potentiometer", "std:trimpot", "std:resistor" },
                Keywords = new List<string> { "voltage divider", "divider", "potentiometer", "pot", "ratio", "attenuator", "trimpot" }
            },
            
            // 3. Passive Components & Transients
            new PhysicsLesson
            {
                Id = "capacitor_transient",
                Title = "Capacitors: Electric Fields & Time Constants",
                Category = "Passive Components & Transients",
                GoverningLaw = "Charge Law: Q = C × V  |  Current: I = C × (dV / dt)",
                KeyFormulas = new List<string> {
                    "Q = C × V (Charge in Coulombs = Capacitance in Farads × Volts)",
                    "I = C × (dV / dt) (Current proportional to rate of voltage change)",
                    "E = ½ × C × V² (Stored Electrostatic Energy in Joules)",
                    "τ = R × C (RC Time Constant: 63.2% charge threshold)",
                    "V(t) = V_final + (V_initial - V_final) × e^(-t / τ) (Transient Step Response)",
                    "X_C = 1 / (2π × f × C) (Capacitive Reactance in Ohms)"
                },
                Summary = "A capacitor stores electrical potential energy in an electrostatic field created between two conductive plates separated by an insulator (dielectric). Capacitors oppose instantaneous changes in voltage, block DC, and pass high-frequency AC signals.",
                DeepDive = "When voltage is applied across a capacitor, electrons accumulate on one plate while being repelled from the opposite plate. No electrons actually jump across the dielectric barrier (unless dielectric breakdown occurs); instead, displacement current flows in the external wires. In an RC circuit, charging follows an exponential curve: it reaches 63.2% at 1τ, 86.5% at 2τ, 95.0% at 3τ, and is considered fully charged (>99.3%) after 5τ.",
                EngineeringRuleOfThumb = "Decoupling Rule: Place a 100nF ceramic capacitor as close as physically possible to the VCC and GND pins of every digital IC to suppress high-frequency switching noise!",
                AssociatedComponentIds = new List<string> { "std:capacitor", "std:polarized_capacitor" },
                Keywords = new List<string> { "capacitor", "capacitance", "farad", "rc", "transient", "time constant", "tau", "filtering", "decoupling" }
            },
            new PhysicsLesson
            {
                Id = "inductor_resonance",
                Title = "Inductors: Magnetic Storage & Back-EMF",
                Category = "Passive Components & Transients",
                GoverningLaw = "Faraday & Lenz's Law: V = L × (di / dt)",
                KeyFormulas = new List<string> {
                    "V = L × (di / dt) (Induced voltage proportional to rate of current change)",
                    "E = ½ × L × I² (Stored Magnetic Energy in Joules)",
                    "τ = L / R (RL Time Constant)",
                    "X_L = 2π × f × L (Inductive Reactance in Ohms)",
                    "f_0 = 1 / (2π × √(L × C)) (LC Tank Resonant Frequency)"
                },
                Summary = "An inductor is a coiled wire that stores energy in a magnetic field when current passes through it. Inductors oppose instantaneous changes in current by generating a counter-electromotive force (back-EMF).",
                DeepDive = "When current increases through a coil, the expanding magnetic flux induces a reverse voltage (Lenz's Law) that fights the incoming current. Conversely, when current is suddenly disconnected (di/dt is very large and negative), the collapsing magnetic field generates a massive positive voltage spike (inductive kick) that can reach hundreds of volts and destroy switching transistors.",
                EngineeringRuleOfThumb = "Flyback Diode Protection: Always place a reverse-biased diode (flyback diode) in parallel with any relay coil, motor, or solenoid to safely recirculate and clamp inductive kickback spikes!",
                AssociatedComponentIds = new List<string> { "std:inductor" },
                Keywords = new List<string> { "inductor", "henry", "magnetic", "back-emf", "lenz", "lc", "tank", "resonance", "flyback", "kickback" }
            },
            
            // 4. Semiconductors & Active Devices
            new PhysicsLesson
            {
                Id = "diode_pn",
                Title = "Diodes: The One-Way Semiconductor Valve",
                Category = "Semiconductors & Active Devices",
                GoverningLaw = "Shockley Diode Equation: I = I_S × (e^(V / (n × V_T)) - 1)",
                KeyFormulas = new List<string> {
                    "V_forward ≈ 0.7 V (Silicon Diode knee voltage)",
                    "V_forward ≈ 0.3 V (Schottky Diode knee voltage)",
                    "V_forward ≈ 1.8 V - 3.3 V (LED forward voltage)",
                    "V_T = k × T / q ≈ 26 mV at room temperature (300K)"
                },
                Summary = "A diode is a two-terminal semiconductor device that allows electric current to flow easily in one direction (forward-biased) while blocking current in the opposite direction (reverse-biased).",
                DeepDive = "A diode consists of a single crystal of semiconductor doped with P-type (excess holes) and N-type (excess electrons) impurities. At the metallurgical junction, electrons and holes recombine to form a charge-free 'depletion zone' with a built-in electric field. Applying forward voltage overcomes this barrier (~0.7V for silicon), allowing massive carrier diffusion. Reverse voltage widens the depletion zone, allowing only a tiny nanoamp leakage current.",
                EngineeringRuleOfThumb = "Reverse Polarity Protection: Place a Schottky diode in series with battery inputs to protect sensitive microcontrollers from accidental reverse battery insertion with minimal voltage drop!",
                AssociatedComponentIds = new List<string> { "std:diode", "std:schottky_diode" },
                Keywords = new List<string> { "diode", "pn", "junction", "rectifier", "shockley", "forward", "reverse", "bias", "schottky" }
            },
            new PhysicsLesson
            {
                Id = "led_optics",
                Title = "Light Emitting Diodes (LEDs) & Current Limiting",
                Category = "Semiconductors & Active Devices",
                GoverningLaw = "Planck-Einstein Relation: E = h × f = h × c / λ",
                KeyFormulas = new List<string> {
                    "R_limit = (V_source - V_forward) / I_desired",
                    "P_resistor = (V_source - V_forward) × I_desired",
                    "Typical I_desired = 5 mA to 20 mA for indicator LEDs"
                },
                Summary = "An LED converts electrical current directly into light through electroluminescence. When electrons recombine with electron holes across the bandgap, energy is emitted as photons of a specific wavelength (color).",
                DeepDive = "Unlike incandescent bulbs which emit thermal radiation (blackbody), LEDs emit narrow-band light determined by the semiconductor bandgap energy (E_g). Gallium phosphide (GaP) emits green light (~2.2V drop), whereas Gallium nitride (GaN) emits blue/UV light (~3.2V drop). Because an LED has an exponential I-V curve, any small voltage increase above V_f causes current to spike exponentially, leading to instant thermal destruction unless limited externally.",
                EngineeringRuleOfThumb = "Never connect an LED directly to a voltage rail without a current-limiting resistor! On a 5V rail with a 2V red LED at 10mA: R = (5 - 2) / 0.010 = 300Ω (standard 330Ω works great).",
                AssociatedComponentIds = new List<string> { "std:led", "std:rgb_led", "std:led_matrix" },
                Keywords = new List<string> { "led", "light", "photon", "forward voltage", "electroluminescence", "current limit", "color" }
            },
            new PhysicsLesson
            {
                Id = "zener_regulation",
                Title = "Zener Diodes: Voltage Clamping & References",
                Category = "Semiconductors & Active Devices",
                GoverningLaw = "Zener Breakdown: V_diode = -V_Z at reverse breakdown",
                KeyFormulas = new List<string> {
                    "V_out = V_Z (Stable reference voltage)",
                    "I_Z = (V_in - V_Z) / R_series - I_load",
                    "P_Z = V_Z × I_Z (Must not exceed diode wattage rating!)"
                },
                Summary = "A Zener diode is heavily doped to permit current to flow backward when a specific reverse breakdown voltage (V_Z) is reached. It acts as a stable voltage clamp and shunt reference.",
                DeepDive = "When reverse voltage reaches the Zener potential, quantum mechanical tunneling (Zener effect) or carrier multiplication (Avalanche effect) occurs. The depletion region conducts reverse current with very low dynamic impedance, holding the terminal voltage extraordinarily steady despite large changes in supply voltage.",
                EngineeringRuleOfThumb = "Overvoltage Clamp: Place a 5.1V or 3.3V Zener diode on sensitive analog microcontroller input pins to clamp harmful static spikes or transient voltage overshoots!",
                AssociatedComponentIds = new List<string> { "std:zener_diode" },
                Keywords = new List<string> { "zener", "clamp", "reference", "regulation", "breakdown", "avalanche", "overvoltage" }
            },
            new PhysicsLesson
            {
                Id = "transistor_physics",
                Title = "Transistors: Electronic Switches & Amplifiers",
                Category = "Semiconductors & Active Devices",
                GoverningLaw = "BJT: I_c = β × I_b  |  MOSFET: I_d ∝ (V_gs - V_th)²",
                KeyFormulas = new List<string> {
                    "BJT Active Mode: I_Collector = hFE (β) × I_Base",
                    "BJT Saturation Mode: V_CE(sat) ≈ 0.2 V",
                    "MOSFET Ohm's Law: P_conduction = I_d² × R_ds(on)",
                    "V_gs > V_gs(th) turns N-Channel MOSFET ON"
                },
                Summary = "Transistors are three-terminal semiconductor devices where an electrical signal applied to one terminal controls the flow of a much larger current between the other two terminals. They form the basis of all modern digital computing and power electronics.",
                DeepDive = "BJT (Bipolar Junction Transistor) is current-controlled: a small base current injects minority carriers into the ultra-thin base region, allowing large collector current to sweep across. MOSFET (Metal-Oxide-Semiconductor Field-Effect Transistor) is voltage-controlled: an electric field established across the insulated gate oxide creates a conductive inversion channel between drain and source with near-zero static gate current.",
                EngineeringRuleOfThumb = "Logic-Level FETs: When driving high-current loads (motors, heaters) from 3.3V microcontrollers, always choose a 'logic-level' MOSFET with V_gs(th) < 2.0V so it turns fully ON with minimal R_ds(on) heat!",
                AssociatedComponentIds = new List<string> { "std:bjt_npn", "std:bjt_pnp", "std:transistor_npn", "std:transistor_pnp", "std:n_mosfet", "std:p_mosfet", "std:mosfet_n", "std:mosfet_p" },
                Keywords = new List<string> { "transistor", "bjt", "npn", "pnp", "mosfet", "gate", "drain", "source", "switch", "amplifier" }
            },
            new PhysicsLesson
            {
                Id = "opamp_golden_rules",
                Title = "Operational Amplifiers & Negative Feedback",
                Category = "Semiconductors & Active Devices",
                GoverningLaw = "The Golden Rules of Op-Amps (with Negative Feedback)",
                KeyFormulas = new List<string> {
                    "Rule 1: No current enters either input pin (I+ = I- = 0, Infinite Z_in)",
                    "Rule 2: Negative feedback drives the inputs equal (V+ = V-)",
                    "Non-Inverting Gain: A_v = 1 + (R_f / R_in)",
                    "Inverting Gain: A_v = -(R_f / R_in)",
                    "Buffer / Voltage Follower: A_v = 1 (V_out = V_in)"
                },
                Summary = "An Operational Amplifier (Op-Amp) is an ultra-high gain DC-coupled differential amplifier. By combining it with negative feedback resistors, op-amps perform precision amplification, active filtering, signal buffering, and mathematical operations.",
                DeepDive = "An ideal op-amp has infinite open-loop gain (typically > 100,000 in reality), infinite input impedance, zero output impedance, and infinite bandwidth. When configured with negative feedback, any microscopic discrepancy between V+ and V- is instantly corrected at the output, forcing V- to track V+ with microvolt precision.",
                EngineeringRuleOfThumb = "Voltage Follower Buffer: Place an op-amp unity-gain buffer between a high-impedance sensor (or voltage divider) and an ADC pin to eliminate measurement loading errors entirely!",
                AssociatedComponentIds = new List<string> { "std:opamp", "std:lm358" },
                Keywords = new List<string> { "opamp", "amplifier", "feedback", "inverting", "buffer", "gain", "differential", "golden rules" }
            },
            
            // 5. Integrated Circuits & Digital Logic
            new PhysicsLesson
            {
                Id = "timer_555",
                Title = "NE555 Timer: Voltage Comparators & Flip-Flops",
                Category = "Integrated Circuits & Digital Logic",
                GoverningLaw = "Internal Thresholds: ⅓ V_cc (Trigger) & ⅔ V_cc (Threshold)",
                KeyFormulas = new List<string> {
                    "Astable Frequency: f ≈ 1.44 / ((R1 + 2×R2) × C)",
                    "Charge Time: t_high = 0.693 × (R1 + R2) × C",
                    "Discharge Time: t_low = 0.693 × R2 × C",
                    "Duty Cycle: D = (R1 + R2) / (R1 + 2×R2)",
                    "Monostable Pulse Width: T = 1.1 × R × C"
                },
                Summary = "The legendary 555 timer combines an internal three-resistor voltage divider (3× 5kΩ), two analog comparators, an SR flip-flop, and a discharge transistor to generate precision timing pulses and clock oscillations.",
                DeepDive = "The internal 5kΩ resistors divide supply voltage into ⅓ Vcc and ⅔ Vcc reference points. In astable mode, external capacitor C charges through R1 + R2 until voltage reaches ⅔ Vcc, tripping the upper comparator and setting the flip-flop to turn on the discharge transistor (Pin 7). The capacitor then discharges through R2 alone into Pin 7 until it drops to ⅓ Vcc, tripping the lower comparator to restart the cycle.",
                EngineeringRuleOfThumb = "Pin 5 (Control Voltage): Connect a 10nF ceramic capacitor between Pin 5 and GND to filter power supply ripple and prevent sporadic timer jitter!",
                AssociatedComponentIds = new List<string> { "std:timer_555", "std:555_timer", "std:timer_ne555", "std:ne555" },
                Keywords = new List<string> { "555", "ne555", "timer", "astable", "monostable", "clock", "oscillator", "duty cycle", "pulse" }
            },
            new PhysicsLesson
            {
                Id = "logic_gates",
                Title = "Digital Logic Gates & Boolean Algebra",
                Category = "Integrated Circuits & Digital Logic",
                GoverningLaw = "Boolean Algebra: F = A • B (AND)  |  F = A + B (OR)  |  F = A' (NOT)",
                KeyFormulas = new List<string> {
                    "TTL Logic Levels: HIGH ≥ 2.0 V, LOW ≤ 0.8 V (5V Vcc)",
                    "CMOS 3.3V Levels: HIGH ≥ 2.0 V, LOW ≤ 0.8 V",
                    "De Morgan's Laws: (A • B)' = A' + B'  and  (A + B)' = A' • B'",
                    "Propagation Delay: t_pd (Time required for input change to reach output)"
                },
                Summary = "Logic gates translate continuous electrical voltages into discrete binary decisions (1 and 0). Combinations of basic gates (AND, OR, NOT, NAND, NOR, XOR) implement any conceivable computation or state machine.",
                DeepDive = "In CMOS digital circuits, complementary pairs of P-channel and N-channel MOSFETs act as electronic switches. In static steady-state (either HIGH or LOW), one transistor is always OFF, drawing virtually zero quiescent current. Power is consumed almost entirely during state transitions as parasitic capacitances charge and discharge (P_dynamic = C × V² × f).",
                EngineeringRuleOfThumb = "Never leave CMOS inputs floating! An unconnected high-impedance gate terminal will float to intermediate voltage levels, causing both P and N transistors to conduct simultaneously, overheating the chip!",
                AssociatedComponentIds = new List<string> { "std:and_gate", "std:or_gate", "std:not_gate", "std:nand_gate", "std:nor_gate", "std:xor_gate" },
                Keywords = new List<string> { "logic", "gate", "boolean", "and", "or", "not", "nand", "nor", "xor", "truth table", "digital" }
            },
            new PhysicsLesson
            {
                Id = "mcu_gpio",
                Title = "Microcontrollers: Computing & GPIO Physics",
                Category = "Integrated Circuits & Digital Logic",
                GoverningLaw = "I/O Impedance: Pin Current Limit I_max (typically 12mA - 20mA)",
                KeyFormulas = new List<string> {
                    "PWM Average Voltage: V_avg = V_cc × (DutyCycle / 100%)",
                    "I2C Pull-Up Resistor: R_min = (V_cc - 0.4V) / 3mA ≈ 1kΩ to 10kΩ",
                    "Pin Current: Always ensure I_pin < I_max (e.g. 12mA on RP2040)"
                },
                Summary = "Microcontrollers (RP2040, ESP32, STM32, ATmega) contain CPU cores, memory, and programmable General Purpose Input/Output (GPIO) pins that sense digital/analog signals and actuate external hardware.",
                DeepDive = "A GPIO pin is reconfigurable via internal silicon registers: as an input, it presents high input impedance (> 10 MΩ) with optional weak pull-up or pull-down resistors (~50kΩ). As an output, push-pull driver FETs connect the pin to VCC or GND. Pulling more than the maximum rated current through a GPIO pin burns out the internal silicon driver traces.",
                EngineeringRuleOfThumb = "Never connect an inductive coil (relay/motor) directly to a GPIO pin! Always use an intermediate MOSFET or transistor driver with flyback protection.",
                AssociatedComponentIds = new List<string> { "std:mcu_rp2040", "std:mcu_esp32", "std:mcu_stm32", "std:mcu_atmega328p", "std:mcu_attiny85" },
                Keywords = new List<string> { "mcu", "microcontroller", "gpio", "rp2040", "esp32", "stm32", "arduino", "pwm", "i2c", "spi" }
            },
            
            // 6. Test Instruments & Measurement
            new PhysicsLesson
            {
                Id = "oscilloscope_measurement",
                Title = "Oscilloscopes: Waveforms & Signal Physics",
                Category = "Test Instruments & Measurement",
                GoverningLaw = "Waveform Relationship: Period T = 1 / Frequency f",
                KeyFormulas = new List<string> {
                    "f = 1 / T (Frequency in Hertz = 1 / Period in Seconds)",
                    "V_pp = V_max - V_min (Peak-to-Peak Voltage)",
                    "V_rms = V_peak / √2 ≈ 0.707 × V_peak (For pure sine waves)",
                    "Duty Cycle = (t_high / T) × 100%"
                },
                Summary = "An oscilloscope visualizes electrical voltage as a function of time (V vs t), displaying wave shapes, frequencies, duty cycles, phase relationships, and transient anomalies.",
                DeepDive = "An oscilloscope probe presents high input impedance (typically 1 MΩ or 10 MΩ with 10× probe) and small parallel capacitance (~15pF) to minimize circuit loading. The trigger circuit synchronizes the horizontal timebase to repeating voltage transitions so periodic signals appear frozen on the screen.",
                EngineeringRuleOfThumb = "Probe Ground Clip: Always connect the oscilloscope probe's ground crocodile clip to the circuit's ground reference as close as possible to the measurement point to prevent inductive ground loop ringing!",
                AssociatedComponentIds = new List<string> { "std:oscilloscope", "std:probe", "std:logic_analyzer" },
                Keywords = new List<string> { "oscilloscope", "dso", "waveform", "frequency", "period", "vpp", "rms", "sine", "square", "measure" }
            },
            new PhysicsLesson
            {
                Id = "multimeter_shunt",
                Title = "Multimeters: Voltage vs Current Shunt Physics",
                Category = "Test Instruments & Measurement",
                GoverningLaw = "Measurement Impact: Voltmeter Z_in → ∞  |  Ammeter R_shunt → 0",
                KeyFormulas = new List<string> {
                    "Voltage Mode: High Input Impedance (typically 10 MΩ) in parallel",
                    "Current Mode: Ultra-low shunt resistance (e.g. 0.01Ω) in series",
                    "V_measured = I_circuit × R_shunt (Ammeter sensing principle)"
                },
                Summary = "A Digital Multimeter (DMM) measures voltage, current, and resistance. Voltage is measured in parallel with infinite impedance; current is measured in series through a calibrated low-value shunt resistor.",
                DeepDive = "Connecting an ammeter in parallel across a voltage source creates a dead short through the multimeter's internal shunt resistor, immediately blowing the internal safety fuse. In contrast, voltmeters have input impedance of 10MΩ or higher to ensure less than 1 microamp is stolen from the circuit being inspected.",
                EngineeringRuleOfThumb = "Never measure voltage with your meter probe leads plugged into the 10A current jack! This will short-circuit your power supply and blow the meter's internal ceramic fuse.",
                AssociatedComponentIds = new List<string> { "std:multimeter", "std:voltmeter", "std:ammeter" },
                Keywords = new List<string> { "multimeter", "dmm", "voltmeter", "ammeter", "shunt", "impedance", "measurement" }
            },
            new PhysicsLesson
            {
                Id = "kirchhoffs_laws",
                Title = "Kirchhoff's Laws: Conservation of Charge & Energy",
                Category = "Circuit Laws & Analysis",
                GoverningLaw = "KCL: ∑ I_in = ∑ I_out  |  KVL: ∑ V_loop = 0 (Gustav Kirchhoff, 1845)",
                KeyFormulas = new List<string> {
                    "Kirchhoff's Current Law (KCL): ∑ I_nodes = 0 (Conservation of Charge)",
                    "Kirchhoff's Voltage Law (KVL): ∑ V_loop = 0 (Conservation of Energy)",
                    "Nodal Analysis: Matrix formulation (G × V = I) used by SPICE & MNA solvers"
                },
                Summary = "Kirchhoff's Laws form the bedrock of all electrical circuit analysis: KCL states that charge cannot build up at a junction; KVL states that the algebraic sum of all voltages around any closed loop is zero.",
                DeepDive = "KCL is a direct physical consequence of the conservation of electric charge: in steady state, charge entering a junction node must equal charge leaving. KVL is a direct physical consequence of the conservation of energy in electrostatic fields: moving a test charge around any closed loop and returning to the starting point returns to the identical electric potential, so total energy gained equals total energy lost.",
                EngineeringRuleOfThumb = "Use KCL at junctions to solve parallel current paths; use KVL around closed loops to verify that voltage drops across resistors sum exactly to the supply rail voltage!",
                AssociatedComponentIds = new List<string> { "std:wire", "std:junction", "std:resistor", "std:dc_voltage_source" },
                Keywords = new List<string> { "kirchhoff", "kcl", "kvl", "conservation", "loop", "node", "junction", "energy", "charge" }
            }
        };

        /// <summary>
        /// Ordered list of category names, independent of lesson order; kirchhoffs_laws sits last
        /// among lessons but its category is second here. It is public and mutable. The static
        /// constructor and RegisterOrUpdateLessons append any new category at the end. Their
        /// Contains check is case-sensitive, so a name that differs only in letter case is added as
        /// a separate entry.
        /// </summary>
        public static readonly List<string> Categories = new()
        {
            "Fundamentals of Electricity",
            "Circuit Laws & Analysis",
            "Passive Components & Transients",
            "Semiconductors & Active Devices",
            "Integrated Circuits & Digital Logic",
            "Test Instruments & Measurement"
        };

        /// <summary>
        /// Exposes the live list itself, not a snapshot. Callers see lessons added or replaced
        /// later, and the interface gives them no way to add or remove entries.
        /// </summary>
        public static IReadOnlyList<PhysicsLesson> AllLessons => s_lessons;

        /// <summary>
        /// The runtime runs this once, before first use of any static member. By then both field
        /// initializers have run, so s_lessons and Categories already hold the built-in content.
        /// </summary>
        static PhysicsLessonRegistry()
        {
            // Each loaded lesson either enriches a built-in with the same Id or becomes a new
            // entry. When several loaded lessons share an Id, the later ones act on whichever
            // entry is in the list by then.
            foreach (var lesson in LessonContentLoader.LoadEmbedded())
            {
                // Id matching ignores case, so a loaded lesson with Id "Voltage" targets the
                // built-in "voltage".
                int existing = s_lessons.FindIndex(l => l.Id.Equals(lesson.Id, StringComparison.OrdinalIgnoreCase));
                // A non-negative index means a lesson with this Id is already registered. -1 means
                // none is.
                if (existing >= 0)
                {
                    // Only study material moves, and it moves from the loaded lesson onto the
                    // existing object. The built-in keeps its Title, Summary, formulas, component
                    // ids and keywords. overwrite: true replaces material the built-in already
                    // has. CarryStudyMaterial still returns early if the loaded lesson has no
                    // sections, so an empty loaded lesson changes nothing.
                    CarryStudyMaterial(lesson, s_lessons[existing], overwrite: true);
                }
                else
                {
                    // New Ids go to the end of the list, behind every built-in. An unmatched
                    // loaded lesson therefore never takes priority over a built-in in component
                    // matching.
                    s_lessons.Add(lesson);
                    // Blank categories are not listed. Any other category is appended once, in the
                    // order it is first seen.
                    if (!string.IsNullOrWhiteSpace(lesson.Category) && !Categories.Contains(lesson.Category))
                        Categories.Add(lesson.Category);
                }
            }
        }

        /// <summary>
        /// Copies the eight study-material fields (Level, Sections, WorkedExample, CommonMistakes,
        /// TryInBastion, Quiz, RelatedLessonIds, Examples) from one lesson onto another, all or
        /// nothing. It is used in both directions: the static constructor copies loaded onto
        /// built-in with overwrite, and RegisterOrUpdateLessons copies existing onto incoming
        /// without it.
        /// </summary>
        private static void CarryStudyMaterial(PhysicsLesson from, PhysicsLesson to, bool overwrite = false)
        {
            // A source with zero sections counts as having no study material, and nothing is
            // copied, not even Level or Quiz.
            if (from.Sections.Count == 0) return;
            // Without overwrite, a target that already has sections keeps all of its own material.
            // Example: a lesson registered at runtime with its own sections is not filled from the
            // lesson it replaces.
            if (!overwrite && to.Sections.Count > 0) return;
            // From here on, every field is assigned from the source, including ones that are empty
            // there. The copy is never partial.
            to.Level = from.Level;
            to.Sections = from.Sections;
            to.WorkedExample = from.WorkedExample;
            to.CommonMistakes = from.CommonMistakes;
            to.TryInBastion = from.TryInBastion;
            to.Quiz = from.Quiz;
            to.RelatedLessonIds = from.RelatedLessonIds;
            // Examples is the last of the eight fields. No other field of the target lesson is
            // touched.
            to.Examples = from.Examples;
        }

        /// <summary>
        /// Adds new lessons or replaces existing ones by Id (student-authored content).
        /// </summary>
        public static int RegisterOrUpdateLessons(IEnumerable<PhysicsLesson> lessons)
        {
            // Counts every entry that is added or replaced. Entries skipped for being null or
            // having a blank Id are not counted.
            int n = 0;
            // Entries are processed in order. If one batch holds two lessons whose Ids differ only
            // in case, the first is added or replaces an existing lesson, and the second then
            // replaces the first. For a new Id, that returns 2 while only one lesson remains.
            foreach (var incoming in lessons)
            {
                // A null entry or one with a blank Id cannot be matched or looked up, so it is
                // dropped quietly rather than throwing.
                if (incoming == null || string.IsNullOrWhiteSpace(incoming.Id)) continue;
                // Matching is case-insensitive, but the stored Id becomes the incoming casing
                // after replacement. GetLessonForComponent also compares Ids case-insensitively, so
                // a built-in lesson replaced under different casing is still found there.
                int idx = s_lessons.FindIndex(l => l.Id.Equals(incoming.Id, StringComparison.OrdinalIgnoreCase));
                // Found: replace the existing lesson. Not found: append a new one.
                if (idx >= 0)
                {
                    // Merge: keep study material from existing lesson, update direct content.
                    CarryStudyMaterial(s_lessons[idx], incoming);
                    // The replacement takes the old lesson's index, so its priority in component
                    // matching and its place in search order stay the same. The old object is
                    // dropped from the registry.
                    s_lessons[idx] = incoming;
                    // A replacement counts the same as an addition.
                    n++;
                }
                else
                {
                    // New lessons go to the end of the list. In component matching they rank below
                    // every existing lesson that lists the same component id.
                    s_lessons.Add(incoming);
                    // Category rule is the same as in the static constructor: skip blank names,
                    // append a name only if it is not already listed, comparing case-sensitively.
                    if (!string.IsNullOrWhiteSpace(incoming.Category) && !Categories.Contains(incoming.Category))
                        Categories.Add(incoming.Category);
                    // Counted whether or not a new category was appended.
                    n++;
                }
            }
            // The caller gets the number of entries applied, which may exceed the number of
            // distinct Ids when a batch repeats an Id.
            return n;
        }

        /// <summary>Heuristic mapping from a BOM / canvas component to the most relevant lesson (physics lab).</summary>
        public static PhysicsLesson? GetLessonForComponent(string? definitionId, string? name = null)
        {
            // Combines both inputs into one lower-case string for the substring fallbacks, so the
            // display name can steer the match. Example: definitionId "custom_part" and name
            // "Power Rail" give "custom_part power rail".
            string lower = ((definitionId ?? "") + " " + (name ?? "")).ToLowerInvariant().Trim();
            // When both inputs are null or blank, the combined text trims to empty and the Voltage
            // lesson is the default. No method in this class removes lessons, and a replacement
            // keeps its Id up to case, so this First call and the ones below always find their
            // built-in Id.
            if (string.IsNullOrWhiteSpace(lower)) return s_lessons.First(l => l.Id.Equals("voltage", StringComparison.OrdinalIgnoreCase));

            // The exact-match key comes from definitionId alone. A name by itself can only reach
            // the substring fallbacks, and a null definitionId gives an empty key.
            string key = (definitionId ?? "").ToLowerInvariant().Trim();

            // Exact registered component id (palette / catalog)
            var byTag = s_lessons.FirstOrDefault(l =>
                l.AssociatedComponentIds.Any(c => c.Equals(key, StringComparison.OrdinalIgnoreCase)));
            // Exact matches are resolved in list order. For example, "std:resistor" appears in
            // resistor_ohms_law, voltage_divider and kirchhoffs_laws, and the earliest,
            // resistor_ohms_law, is returned. Likewise "std:wire" returns the current lesson, not
            // kirchhoffs_laws.
            if (byTag != null) return byTag;

            // Substring fallbacks

            if (lower.Contains("resistor") || lower.Contains("res_") || lower.Contains("pot") || lower.Contains("trimpot"))
                return s_lessons.First(l => l.Id.Equals("resistor_ohms_law", StringComparison.OrdinalIgnoreCase));

            // Each test below looks for its text anywhere in the combined string, so branch order
            // settles overlaps. "cap" also catches "capacitor"; the second test adds nothing new.
            if (lower.Contains("cap") || lower.Contains("capacitor"))
                return s_lessons.First(l => l.Id.Equals("capacitor_transient", StringComparison.OrdinalIgnoreCase));

            // Both "inductor" and "induction" contain "induct", and "coil" covers parts named by
            // their winding instead.
            if (lower.Contains("induct") || lower.Contains("coil"))
                return s_lessons.First(l => l.Id.Equals("inductor_resonance", StringComparison.OrdinalIgnoreCase));

            // The LED test comes before the zener and diode tests, so text containing both "led"
            // and "diode" maps to the LED lesson.
            if (lower.Contains("led"))
                return s_lessons.First(l => l.Id.Equals("led_optics", StringComparison.OrdinalIgnoreCase));

            // The zener test must stay ahead of the diode test. Otherwise "zener diode" would fall
            // into the general diode lesson.
            if (lower.Contains("zener"))
                return s_lessons.First(l => l.Id.Equals("zener_regulation", StringComparison.OrdinalIgnoreCase));

            // Reached only when neither "led" nor "zener" appeared, so plain, Schottky and
            // rectifier diodes end here.
            if (lower.Contains("diode"))
                return s_lessons.First(l => l.Id.Equals("diode_pn", StringComparison.OrdinalIgnoreCase));

            // Both the bare number "555" and the word "timer" select the 555 lesson.
            if (lower.Contains("555") || lower.Contains("timer"))
                return s_lessons.First(l => l.Id.Equals("timer_555", StringComparison.OrdinalIgnoreCase));

            // "fet" already covers "mosfet", and the two part numbers catch transistors named only
            // by their part number. This test runs before the gate test, so "mosfet gate" maps to
            // the transistor lesson.
            if (lower.Contains("transistor") || lower.Contains("bjt") || lower.Contains("mosfet") || lower.Contains("fet") || lower.Contains("npn") || lower.Contains("pnp") || lower.Contains("2n3904") || lower.Contains("2n3906"))
                return s_lessons.First(l => l.Id.Equals("transistor_physics", StringComparison.OrdinalIgnoreCase));

            // "lm358" lets a bare op-amp part number match. "amplifier" catches descriptive names.
            if (lower.Contains("opamp") || lower.Contains("lm358") || lower.Contains("amplifier"))
                return s_lessons.First(l => l.Id.Equals("opamp_golden_rules", StringComparison.OrdinalIgnoreCase));

            // "nand" and "nor" are not covered by "gate" when the name omits the word, and "74hc"
            // catches logic chips named by part number. This branch can only be reached when no
            // earlier branch matched.
            if (lower.Contains("gate") || lower.Contains("74hc") || lower.Contains("nand") || lower.Contains("nor") || lower.Contains("xor"))
                return s_lessons.First(l => l.Id.Equals("logic_gates", StringComparison.OrdinalIgnoreCase));

            // Microcontroller family names map to the GPIO lesson. This runs after the gate test,
            // so text that also contains "gate" goes to logic gates instead.
            if (lower.Contains("mcu") || lower.Contains("esp32") || lower.Contains("rp2040") || lower.Contains("stm32") || lower.Contains("atmega") || lower.Contains("attiny"))
                return s_lessons.First(l => l.Id.Equals("mcu_gpio", StringComparison.OrdinalIgnoreCase));

            // Ground is tested before the voltage branch, so text such as "gnd rail" maps to the
            // ground lesson, not the voltage lesson.
            if (lower.Contains("gnd") || lower.Contains("ground"))
                return s_lessons.First(l => l.Id.Equals("ground", StringComparison.OrdinalIgnoreCase));

            // This runs before the meter test. Example: definitionId "voltmeter" has no exact
            // match (the stored id is "std:voltmeter") and contains "volt", so it returns the
            // voltage lesson. No branch here checks for "current", so a name like "current source"
            // also lands here through "source".
            if (lower.Contains("volt") || lower.Contains("source") || lower.Contains("battery") || lower.Contains("vcc") || lower.Contains("rail"))
                return s_lessons.First(l => l.Id.Equals("voltage", StringComparison.OrdinalIgnoreCase));

            // Only reached when nothing above matched, including the "source" and "volt" tests.
            if (lower.Contains("scope") || lower.Contains("probe"))
                return s_lessons.First(l => l.Id.Equals("oscilloscope_measurement", StringComparison.OrdinalIgnoreCase));

            // Catches meter names that contain neither "volt" nor "scope", such as "ammeter" or
            // "multimeter".
            if (lower.Contains("meter") || lower.Contains("dmm"))
                return s_lessons.First(l => l.Id.Equals("multimeter_shunt", StringComparison.OrdinalIgnoreCase));

            // Connection-like names map to the Kirchhoff lesson. Note that "net" matches anywhere
            // in the text.
            if (lower.Contains("wire") || lower.Contains("net"))
                return s_lessons.First(l => l.Id.Equals("kirchhoffs_laws", StringComparison.OrdinalIgnoreCase));

            // When nothing matches, the resistor lesson is returned, so the method returns a
            // lesson for any non-empty input.
            return s_lessons.First(l => l.Id.Equals("resistor_ohms_law", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs in two phases. It first looks for the whole query as a substring. Only if that
        /// finds nothing does it fall back to scoring individual words. Each call returns a new
        /// list, so callers may change it freely.
        /// </summary>
        public static List<PhysicsLesson> SearchLessons(string query)
        {
            // An empty or whitespace query returns a copy of every lesson, in registry order.
            if (string.IsNullOrWhiteSpace(query))
                return s_lessons.ToList();

            // Fields below are lower-cased before comparison. Keywords are compared as stored, so
            // only lower-case keywords can match the lower-cased query.
            string q = query.ToLowerInvariant().Trim();

            // 1. First, check for strong direct substring matches in title, category, or laws
            var directMatches = s_lessons.Where(l =>
                l.Title.ToLowerInvariant().Contains(q) ||
                l.Category.ToLowerInvariant().Contains(q) ||
                l.GoverningLaw.ToLowerInvariant().Contains(q) ||
                l.Summary.ToLowerInvariant().Contains(q) ||
                l.Keywords.Any(k => k.Contains(q)) ||
                l.EngineeringRuleOfThumb.ToLowerInvariant().Contains(q)).ToList();

            // Direct matches keep registry order and are never ranked. Example: "ohm" is found in
            // the resistor lesson's title, so the scoring phase is skipped entirely.
            if (directMatches.Count > 0)
                return directMatches;

            // 2. Token-based keyword scoring (split query into words, score lessons by overlaps)
            char[] delimiters = new[] { ' ', ',', '.', '?', '!', ';', ':', '\t', '\r', '\n' };
            // Words of this kind carry no meaning for the search. Dropping them keeps a phrase
            // like "explain about capacitors" from matching every lesson that happens to contain
            // these words.
            var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "the", "and", "for", "you", "can", "give", "lesson", "lessons", "explain", "about", "what", "with", "from", "how", "does"
            };

            // Tokens shorter than three characters are dropped along with stop words. Example:
            // "explain zener clamp please" becomes "zener", "clamp" and "please".
            var tokens = q.Split(delimiters, StringSplitOptions.RemoveEmptyEntries)
                          .Where(t => t.Length >= 3 && !stopWords.Contains(t))
                          .ToList();

            // When every word was filtered out, all lessons are returned, matching the empty-query
            // case instead of returning nothing.
            if (tokens.Count == 0)
                return s_lessons.ToList();

            // The token phase also checks component ids but not the category or rule-of-thumb
            // text. A query can therefore score on fields the direct phase ignored, and the
            // reverse.
            var scored = s_lessons.Select(l =>
            {
                // A token counts once per lesson no matter how many fields contain it. Example:
                // for "zener clamp please", the zener lesson scores 2. "zener" and "clamp" both
                // appear in its title, and "please" matches nothing.
                int score = tokens.Count(t =>
                    l.Title.ToLowerInvariant().Contains(t) ||
                    l.Keywords.Any(k => k.Contains(t)) ||
                    l.AssociatedComponentIds.Any(c => c.Contains(t)) ||
                    l.GoverningLaw.ToLowerInvariant().Contains(t) ||
                    l.Summary.ToLowerInvariant().Contains(t));
                // The score goes with its lesson so the result can be sorted and then projected
                // back to lessons alone.
                return new { Lesson = l, Score = score };
            }).Where(x => x.Score > 0)
              .OrderByDescending(x => x.Score)
              .Select(x => x.Lesson)
              .ToList();

            // Lessons with no matching token are left out, so a query with real tokens can return
            // an empty list. OrderByDescending is a stable sort, so equal scores keep registry
            // order.
            return scored;
        }

        /// <summary>
        /// Returns null when no lesson has the Id.
        /// </summary>
        public static PhysicsLesson? GetLessonById(string id)
        {
            // The comparison ignores case. A null id never equals a stored Id, so it yields null
            // rather than throwing.
            return s_lessons.FirstOrDefault(l => l.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
