/*
 * Holds the JSON-serializable model of a schematic, with a SchematicDocument at the root that owns
 * component instances, nets, probes, annotations, settings and an optional PCB layout. Each
 * ComponentInstance keeps its per-type values in one loosely typed Parameters dictionary, and
 * typed properties read and write that dictionary by fixed string keys, so those values are
 * serialized only through it. The private getters turn whatever object is stored into a double or
 * bool and fall back to a default. GetAbsolutePinPosition maps a pin's local offset to canvas
 * coordinates from the instance's position, mirroring and rotation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Bastion.Core.Models;

/// <summary>
/// Represents a placed instance of a component definition within a schematic.
/// </summary>
public class ComponentInstance
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("definitionId")]
    public string DefinitionId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("customLabel")]
    public string CustomLabel { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("position")]
    public Point2D Position { get; set; } = new(0, 0);
    /// <summary>
    /// GetAbsolutePinPosition feeds this value straight into sine and cosine as degrees, so a value
    /// outside the four listed angles still rotates pins by that angle.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("rotation")]
    public int Rotation { get; set; } = 0; // 0, 90, 180, 270
    [System.Text.Json.Serialization.JsonPropertyName("mirrorX")]
    public bool MirrorX { get; set; } = false;
    [System.Text.Json.Serialization.JsonPropertyName("mirrorY")]
    public bool MirrorY { get; set; } = false;
    /// <summary>
    /// Every JsonIgnore property below is stored here under its own string key. Values read back
    /// from JSON are generally JsonElement rather than double or bool, which is why the getters
    /// fall back to parsing the value's text.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("parameters")]
    public Dictionary<string, object> Parameters { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("pins")]
    public List<PinInstance> Pins { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("labelOffset")]
    public Point2D LabelOffset { get; set; } = new(0, 0);
    [System.Text.Json.Serialization.JsonPropertyName("valueOffset")]
    public Point2D ValueOffset { get; set; } = new(0, 0);
    [System.Text.Json.Serialization.JsonPropertyName("showInternalLabel")]
    public bool ShowInternalLabel { get; set; } = true;

    /// <summary>
    /// The setter clamps to 0..1, but the getter does not, so a value loaded from JSON outside that
    /// range is returned unchanged. An absent key reads as 0.5.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double PotentiometerPosition
    {
        get => GetParameterDouble("potentiometerPosition", 0.5);
        set => Parameters["potentiometerPosition"] = Math.Clamp(value, 0.0, 1.0);
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool SwitchState
    {
        get => GetParameterBool("switchState", false);
        set => Parameters["switchState"] = value;
    }

    /// <summary>
    /// Assigning null removes the key instead of storing a null entry, so the parameter disappears
    /// from the serialized dictionary. The getter returns the stored object's ToString text.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? FirmwarePath
    {
        get => Parameters.TryGetValue("firmwarePath", out var val) ? val?.ToString() : null;
        set
        {
            if (value != null)
                Parameters["firmwarePath"] = value;
            else
                Parameters.Remove("firmwarePath");
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string? InitialMemoryState
    {
        get => Parameters.TryGetValue("initialMemoryState", out var val) ? val?.ToString() : null;
        set
        {
            if (value != null)
                Parameters["initialMemoryState"] = value;
            else
                Parameters.Remove("initialMemoryState");
        }
    }

    /// <summary>
    /// The setter clamps to 0..180 degrees, so assigning 200 stores 180. An absent key reads as 90.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double ServoAngle
    {
        get => GetParameterDouble("servoAngle", 90.0);
        set => Parameters["servoAngle"] = Math.Clamp(value, 0.0, 180.0);
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public double MotorRpm
    {
        get => GetParameterDouble("motorRpm", 0.0);
        set => Parameters["motorRpm"] = value;
    }

    /// <summary>
    /// Negative values are raised to 0 on set. An absent key reads as 500.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double Lux
    {
        get => GetParameterDouble("lux", 500.0);
        set => Parameters["lux"] = Math.Max(0, value);
    }

    /// <summary>
    /// The property name differs from its key, which is "temperature"; any code reading Parameters
    /// directly must use that key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double TemperatureC
    {
        get => GetParameterDouble("temperature", 25.0);
        set => Parameters["temperature"] = value;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool PirState
    {
        get => GetParameterBool("pirState", false);
        set => Parameters["pirState"] = value;
    }

    /// <summary>
    /// The setter enforces a floor of 20, so assigning 5 stores 20.0. An absent key reads as 2500.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double BuzzerFrequency
    {
        get => GetParameterDouble("buzzerFrequency", 2500.0);
        set => Parameters["buzzerFrequency"] = Math.Max(20.0, value);
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public double BuzzerVolume
    {
        get => GetParameterDouble("buzzerVolume", 0.8);
        set => Parameters["buzzerVolume"] = Math.Clamp(value, 0.0, 1.0);
    }

    /// <summary>
    /// Follows the same remove-on-null pattern as FirmwarePath.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Mpn
    {
        get => Parameters.TryGetValue("mpn", out var val) ? val?.ToString() : null;
        set
        {
            if (value != null)
                Parameters["mpn"] = value;
            else
                Parameters.Remove("mpn");
        }
    }

    /// <summary>
    /// Checks the boxed numeric types first, then parses the value's text with invariant culture
    /// and NumberStyles.Any. For example, the string "3.3" yields 3.3, "1,000" yields 1000, and
    /// "abc" or a null entry yields defaultValue.
    /// </summary>
    private double GetParameterDouble(string key, double defaultValue)
    {
        if (Parameters.TryGetValue(key, out var val))
        {
            if (val is double d) return d;
            if (val is float f) return f;
            if (val is int i) return i;
            if (val is long l) return l;
            if (double.TryParse(val?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsed)) return parsed;
        }
        return defaultValue;
    }

    /// <summary>
    /// Accepts a stored bool, or text that bool.TryParse reads case-insensitively as true or false.
    /// Any other text, or a null entry, returns defaultValue.
    /// </summary>
    private bool GetParameterBool(string key, bool defaultValue)
    {
        if (Parameters.TryGetValue(key, out var val))
        {
            if (val is bool b) return b;
            if (bool.TryParse(val?.ToString(), out bool parsed)) return parsed;
        }
        return defaultValue;
    }

    /// <summary>
    /// Computes absolute canvas location for a pin instance taking schematic rotation and flip into account.
    /// </summary>
    public Point2D GetAbsolutePinPosition(PinInstance pin)
    {
        // Rotation is in degrees, so it is converted to radians for Math.Cos and Math.Sin.
        var radians = Rotation * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);

        // Mirroring negates the pin's local offset before rotation. Swapping this order would put
        // pins in different places for rotations of 90 and 270.
        var relX = pin.RelativePosition.X * (MirrorX ? -1 : 1);
        var relY = pin.RelativePosition.Y * (MirrorY ? -1 : 1);

        // This is the standard counter-clockwise 2D rotation. For example, a pin at (10, 0) with
        // Rotation 90 gives cos ≈ 0 and sin = 1, so (≈0, 10). Because cos(π/2) is not exactly zero
        // in floating point, results carry tiny residues rather than exact integers.
        var rotatedX = (relX * cos) - (relY * sin);
        var rotatedY = (relX * sin) + (relY * cos);

        // Translating by Position last makes the instance origin the pivot for both mirroring and
        // rotation; with Position (100, 50), the example above lands at (100, 60).
        return new Point2D(Position.X + rotatedX, Position.Y + rotatedY);
    }
}

/// <summary>
/// Represents a unique electrical connection node: a specific pin of a specific component instance.
/// </summary>
public record NetNode(
    [property: System.Text.Json.Serialization.JsonPropertyName("componentId")] string ComponentId,
    [property: System.Text.Json.Serialization.JsonPropertyName("pinId")] string PinId);

/// <summary>
/// Defines settings for the circuit solver.
/// </summary>
public class SimulationSettings
{
    /// <summary>
    /// Simulation time step in seconds (e.g. 10 microseconds = 0.00001).
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("timeStepSeconds")]
    public double TimeStepSeconds { get; set; } = 0.00001;

    /// <summary>
    /// Maximum iterations per step for convergence in iterative solvers.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("maxIterations")]
    public int MaxIterations { get; set; } = 25;

    /// <summary>
    /// Convergence tolerance for the solver.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("convergenceTolerance")]
    public double ConvergenceTolerance { get; set; } = 1e-6;

    /// <summary>
    /// Ambient environment temperature in degrees Celsius.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ambientTemperatureC")]
    public double AmbientTemperatureC { get; set; } = 25.0;
}

/// <summary>
/// Global canvas and simulation settings.
/// </summary>
public class SchematicSettings
{
    [System.Text.Json.Serialization.JsonPropertyName("gridSize")]
    public double GridSize { get; set; } = 20.0;
    [System.Text.Json.Serialization.JsonPropertyName("snapToGrid")]
    public bool SnapToGrid { get; set; } = true;
    /// <summary>
    /// Starts as a default SimulationSettings, so a new document carries the solver defaults from
    /// that class.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("simulation")]
    public SimulationSettings Simulation { get; set; } = new();
}

/// <summary>
/// Comprehensive schematic design model, serializable to JSON.
/// </summary>
public class SchematicDocument
{
    /// <summary>
    /// New documents get "1.0.0"; on deserialization, the value in the file replaces it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("formatVersion")]
    public string FormatVersion { get; set; } = "1.0.0";
    [System.Text.Json.Serialization.JsonPropertyName("metadata")]
    public SchematicMetadata Metadata { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("settings")]
    public SchematicSettings Settings { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("components")]
    public List<ComponentInstance> Components { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("nets")]
    public List<Net> Nets { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("probes")]
    public List<Probe> Probes { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("annotations")]
    public List<Annotation> Annotations { get; set; } = new();

    /// <summary>
    /// This is the only member of the document with no initial value, so it stays null unless it is
    /// assigned or present in the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("pcbLayout")]
    public Bastion.Core.Pcb.PcbLayout? PcbLayout { get; set; }
}
