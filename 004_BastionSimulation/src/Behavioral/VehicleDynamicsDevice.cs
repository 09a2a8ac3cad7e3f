using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// The rigid body the propulsion units named in "motors" push, with no pins of its own. World axes
/// are north, west, up; the body's are forward, left, up. The units sit where the type puts them:
/// <list type="bullet">
/// <item>quadcopter: an X frame at armLengthM, thrust up, in the ArduPilot order M1 front right, M2
/// back left (both spinning counter-clockwise), M3 front left, M4 back right (clockwise); other
/// counts go evenly round. It falls under gravity, sits on the ground until it lifts off, and
/// air drag acts on it against the wind.</item>
/// <item>boat: on the surface, level; the first unit pushes forward on the left, the second on the
/// right (one alone pushes on the centre line), turning it by their difference.</item>
/// <item>rov: level and slightly buoyant; the first two push forward left and right as on the
/// boat, the rest push down.</item>
/// </list>
/// Each frame it writes what it is doing into the sensors it names (imu: pitch, roll, yaw; baro:
/// pressureHpa of the standard atmosphere; compass: headingDeg; gps: latitude, longitude,
/// altitude, starting from the GPS part's own position; depth: depthM), the parameters those
/// parts read as their stimulus, so a flight controller closes its loop through them.
/// </summary>
public sealed class VehicleDynamicsDevice : CircuitDevice, ITelemetrySource
{
    /// <summary>The rigid body's integration step, however short the circuit's.</summary>
    public const double MaxStepSeconds = 5e-4;

    private const double G = 9.80665, EarthRadius = 6371000, AirDensity = 1.225, WaterDensity = 1000;

    private readonly record struct V(double X, double Y, double Z)
    {
        public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V operator *(double k, V a) => new(k * a.X, k * a.Y, k * a.Z);
        public V Cross(V b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    private (PropulsionUnitDevice? Unit, V Position, V Axis, double Spin)[]? _units;
    private V _position, _velocity, _rates;
    private (double W, double X, double Y, double Z) _q = (1, 0, 0, 0);
    private double _homeLat, _homeLon, _homeAlt, _yaw, _lastHeading, _pending, _windNorth, _windEast;
    private bool _homeRead;

    public ComponentInstance? Component { get; init; }
    /// <summary>quadcopter, boat or rov.</summary>
    public string Kind { get; init; } = "quadcopter";
    public IReadOnlyList<string> Motors { get; init; } = [];
    public double MassKg { get; init; } = 1.2;
    public double ArmLengthM { get; init; } = 0.225;
    public string Imu { get; init; } = "";
    public string Baro { get; init; } = "";
    public string Compass { get; init; } = "";
    public string Gps { get; init; } = "";
    public string Depth { get; init; } = "";

    public double AltitudeM => _position.Z;
    public double SpeedMs => Math.Sqrt(_velocity.X * _velocity.X + _velocity.Y * _velocity.Y);
    public double RollDeg { get; private set; }
    public double PitchDeg { get; private set; }
    public double HeadingDeg { get; private set; }

    private bool Water => Kind is "boat" or "rov";

    /// <summary>The wind, live from the part's parameters.</summary>
    public override void BeginFrame()
    {
        if (Component is null) return;
        _windNorth = MnaSolver.Param(Component, "windNorthMs", 0);
        _windEast = MnaSolver.Param(Component, "windEastMs", 0);
    }

    public override void Stamp(double[,] A, double[] b, double dt) { }

    /// <summary>A part named on the vehicle: the same id, or the same name inside the vehicle's own sheet block.</summary>
    private bool Names(string id, string name)
        => name.Length > 0 && (id.Equals(name, StringComparison.OrdinalIgnoreCase)
            || id.Equals(ComponentId[..(ComponentId.LastIndexOf('/') + 1)] + name, StringComparison.OrdinalIgnoreCase));

    private ComponentInstance? Part(string name) => Owner?.Document.Components.FirstOrDefault(c => Names(c.Id, name));

    private (PropulsionUnitDevice?, V, V, double)[] Units()
    {
        var devices = Owner?.Devices.OfType<PropulsionUnitDevice>().ToList() ?? [];
        int n = Motors.Count;
        double l = ArmLengthM;
        return Motors.Select((name, i) =>
        {
            var unit = devices.FirstOrDefault(d => Names(d.ComponentId, name));
            if (Kind == "quadcopter")
            {
                // Bearing from the nose, clockwise; ArduPilot's quad X, else evenly round, spins alternating.
                double bearing = n == 4 ? new[] { 45.0, 225, 315, 135 }[i] : 360.0 * i / n + 180.0 / n;
                double spin = n == 4 ? (i < 2 ? 1 : -1) : (i % 2 == 0 ? 1 : -1);
                double a = bearing * Math.PI / 180;
                return (unit, new V(l * Math.Cos(a), -l * Math.Sin(a), 0), new V(0, 0, 1), spin);
            }
            if (Kind == "rov" && i >= 2) return (unit, new V(0, 0, 0), new V(0, 0, -1), 0.0);
            double side = Kind == "boat" && n == 1 ? 0 : i % 2 == 0 ? l : -l;
            return (unit, new V(-l, side, 0), new V(1, 0, 0), 0.0);
        }).ToArray();
    }

    private V Rotate(V v)
    {
        var (w, x, y, z) = _q;
        var u = new V(x, y, z);
        var t = 2 * u.Cross(v);
        return v + w * t + u.Cross(t);
    }

    private V Unrotate(V v)
    {
        var (w, x, y, z) = _q;
        var u = new V(-x, -y, -z);
        var t = 2 * u.Cross(v);
        return v + w * t + u.Cross(t);
    }

    public override void UpdateState(double[] solution, double dt)
    {
        // The body moves far slower than the circuit: it takes steps of MaxStepSeconds.
        _pending += dt;
        if (_pending < MaxStepSeconds) return;
        (dt, _pending) = (_pending, 0);
        _units ??= Units();
        double m = MassKg, l = ArmLengthM;
        V force = default, torque = default;
        foreach (var (unit, at, axis, spin) in _units)
        {
            if (unit is null) continue;
            var push = unit.Thrust * axis;
            force += push;
            torque += at.Cross(push) - (spin * unit.Torque) * axis;
        }

        // Drag on the body, in body axes: quadratic in the speed through the air or water.
        var rel = Unrotate(_velocity - new V(_windNorth, -_windEast, 0));
        if (Water)
        {
            double k = 0.5 * WaterDensity * 0.8 * Math.Pow(m / WaterDensity, 2.0 / 3);
            force -= new V(k * Math.Abs(rel.X) * rel.X, 3 * k * Math.Abs(rel.Y) * rel.Y, 2 * k * Math.Abs(rel.Z) * rel.Z);
            torque -= new V(0, 0, 3 * k * l * l * l * Math.Abs(_rates.Z) * _rates.Z);
        }
        else
        {
            double k = 0.5 * AirDensity * 0.25 * 4 * l * l;
            force -= (k * rel.Length) * rel;
        }

        var accel = (1 / m) * Rotate(force);
        if (Kind == "quadcopter") accel -= new V(0, 0, G);
        else if (Kind == "rov") accel += new V(0, 0, 0.02 * G);
        _velocity += dt * accel;
        _position += dt * _velocity;

        // Rotation: the frame's inertia with half its mass at the motors, gently damped.
        var inertia = new V(m * l * l / 4, m * l * l / 4, m * l * l / 2);
        var spinning = new V(inertia.X * _rates.X, inertia.Y * _rates.Y, inertia.Z * _rates.Z);
        var net = torque - _rates.Cross(spinning) - 2.0 * spinning;
        _rates += dt * new V(net.X / inertia.X, net.Y / inertia.Y, net.Z / inertia.Z);
        if (Water) _rates = new V(0, 0, _rates.Z);

        if (Kind == "boat") { _position = _position with { Z = 0 }; _velocity = _velocity with { Z = 0 }; }
        else if (Kind == "rov" && _position.Z > 0) { _position = _position with { Z = 0 }; _velocity = _velocity with { Z = Math.Min(0, _velocity.Z) }; }
        else if (Kind == "quadcopter" && _position.Z <= 0 && _velocity.Z <= 0)
        {
            // On the ground: it stays level where it stands until the thrust lifts it.
            _position = _position with { Z = 0 };
            _velocity = default;
            _rates = default;
            double yaw = Math.Atan2(2 * (_q.W * _q.Z + _q.X * _q.Y), 1 - 2 * (_q.Y * _q.Y + _q.Z * _q.Z));
            _q = (Math.Cos(yaw / 2), 0, 0, Math.Sin(yaw / 2));
        }

        var (w, x, y, z) = _q;
        var (p, q, r) = (_rates.X, _rates.Y, _rates.Z);
        _q = (w + 0.5 * dt * (-x * p - y * q - z * r), x + 0.5 * dt * (w * p + y * r - z * q),
              y + 0.5 * dt * (w * q + z * p - x * r), z + 0.5 * dt * (w * r + x * q - y * p));
        double norm = Math.Sqrt(_q.W * _q.W + _q.X * _q.X + _q.Y * _q.Y + _q.Z * _q.Z);
        _q = (_q.W / norm, _q.X / norm, _q.Y / norm, _q.Z / norm);

        var nose = Rotate(new V(1, 0, 0));
        PitchDeg = Math.Asin(Math.Clamp(nose.Z, -1, 1)) * 180 / Math.PI;
        RollDeg = Math.Atan2(Rotate(new V(0, 1, 0)).Z, Rotate(new V(0, 0, 1)).Z) * 180 / Math.PI;
        HeadingDeg = (Math.Atan2(-nose.Y, nose.X) * 180 / Math.PI + 360) % 360;
        _yaw += Math.IEEERemainder(HeadingDeg - _lastHeading, 360);
        _lastHeading = HeadingDeg;
    }

    /// <summary>Writes the frame's state into the sensors the vehicle names.</summary>
    public override void EndFrame()
    {
        static void Set(ComponentInstance? c, string key, double value, int digits)
        {
            if (c is not null) c.Parameters[key] = Math.Round(value, digits);
        }

        var gps = Part(Gps);
        if (!_homeRead && gps is not null)
        {
            _homeLat = MnaSolver.Param(gps, "latitude", 0);
            _homeLon = MnaSolver.Param(gps, "longitude", 0);
            _homeAlt = MnaSolver.Param(gps, "altitude", Neo6mGpsDevice.DefaultAltitudeM);
        }
        _homeRead = true;

        var imu = Part(Imu);
        Set(imu, "pitch", PitchDeg, 3);
        Set(imu, "roll", RollDeg, 3);
        Set(imu, "yaw", _yaw, 3);
        double altitude = _homeAlt + _position.Z;
        Set(Part(Baro), "pressureHpa", 1013.25 * Math.Pow(1 - 2.25577e-5 * altitude, 5.25588), 4);
        Set(Part(Compass), "headingDeg", HeadingDeg, 2);
        Set(Part(Depth), "depthM", Math.Max(0, -_position.Z), 3);
        double lat = _homeLat + _position.X / EarthRadius * 180 / Math.PI;
        Set(gps, "latitude", lat, 7);
        Set(gps, "longitude", _homeLon - _position.Y / (EarthRadius * Math.Cos(_homeLat * Math.PI / 180)) * 180 / Math.PI, 7);
        Set(gps, "altitude", altitude, 2);
    }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".altitudeM"] = AltitudeM;
        if (Kind == "rov") telemetry[id + ".depthM"] = Math.Max(0, -AltitudeM);
        telemetry[id + ".speedMs"] = SpeedMs;
        telemetry[id + ".headingDeg"] = HeadingDeg;
        telemetry[id + ".rollDeg"] = RollDeg;
        telemetry[id + ".pitchDeg"] = PitchDeg;
    }
}
