/*
 * Lists the symbol kinds a component can be drawn as, from basic passives, semiconductors,
 * switches and sources through logic gates, analog and timing ICs, displays, sensors,
 * microcontroller boards, actuators and connectors. GenericIc closes the list as a catch-all. The
 * members have no explicit values, so each takes its declaration position, and inserting a member
 * shifts the number of every later one.
 */
namespace Bastion.Core.Library;

/// <summary>Primitive, universal component symbol types.</summary>
public enum SymbolType
{
    // === Absolute Generics ===
    Resistor,
    Potentiometer,
    Capacitor,
    CapacitorPolarized,
    Inductor,
    Diode,
    ZenerDiode,
    Led,
    BjtNpn,
    BjtPnp,
    Nmos,
    Pmos,
    MosfetPch,
    SwitchSpst,
    SwitchSpdt,
    Pushbutton,
    Relay,
    Ground,
    DcSource,
    AcSource,

    // === Digital Logic Gates ===
    GateAnd,
    GateOr,
    GateNot,
    GateNand,
    GateNor,
    GateXor,
    OpAmp,
    Timer555,
    ShiftRegister,
    VoltageRegulator,

    // === Display Peripherals ===
    DisplayLcd16x2,
    DisplayOled128x64,
    Display7Segment,
    DisplayMatrix,
    DisplayTft,

    // === Sensor Modalities ===
    SensorMpu6050,
    SensorDht22,

    // === Development Microcontroller Boards ===
    McuArduinoUno,
    McuEsp32,

    // === Peripheral & Actuator Utilities ===
    Buzzer,
    Ws2812,
    ServoMotor,
    DcMotor,
    MotorDriver,
    SensorGpsNeo6m,
    TransceiverLoraSx1276,
    IrTransceiver,
    Optocoupler,
    RotaryEncoder,
    Crystal,
    Fuse,
    Connector,

    GenericIc
}
