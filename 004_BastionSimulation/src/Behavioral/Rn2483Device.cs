/*
 * Turns RN2483 ASCII command lines into calls on the inherited LoRaWAN node (keys, settings, Join,
 * Send) and maps their results onto the module's reply words. Command answers each line at once.
 * OnJoined, OnSent and OnDownlink report the later outcome of joins and uplinks. The _received
 * flag ties an uplink to its downlink so the two are not both reported.
 */
using System.Globalization;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A Microchip RN2483 module: the same LoRaWAN MAC behind its ASCII commands ("sys", "mac"),
/// each answered with ok or an error word at once, and joins and uplinks finished later with
/// accepted / denied and mac_tx_ok, mac_rx port data or mac_err. Class A only.
/// </summary>
public sealed class Rn2483Device : LoraWanNodeDevice
{
    public const string Version = "RN2483 1.0.5 Oct 31 2018 15:06:52";

    /// <summary>
    /// Set when a downlink arrives and cleared before each accepted tx command, so OnSent prints
    /// mac_rx's follow-up only when nothing came back.
    /// </summary>
    private bool _received;

    /// <summary>Keys alone do not activate an ABP session here: "mac join abp" does.</summary>
    protected override void Restart()
    {
        base.Restart();
        // Cleared after the base restart, so stored session keys do not count as joined until a
        // "mac join" command runs.
        Joined = false;
    }

    protected override void Booted() => Reply(Version);

    protected override void Command(string line)
    {
        // Empty entries are dropped, so repeated spaces still give one word each. At lowercases a
        // word and gives "" past the end, while values such as hex are read from w unchanged.
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string At(int i) => i < w.Length ? w[i].ToLowerInvariant() : "";
        var ci = CultureInfo.InvariantCulture;
        // Runs the assignment and returns true, so each arm below assigns only after its value has
        // parsed and passed its check.
        static bool Done(Action set)
        {
            set();
            return true;
        }

        switch ((At(0), At(1)))
        {
            case ("sys", "get") when At(2) == "ver": Reply(Version); break;
            case ("sys", "get") when At(2) == "hweui": Reply(LoraWanCrypto.ToHex(DevEui)); break;
            // Answers with the version string, as at boot, rather than "ok".
            case ("sys", "reset"): Restart(); Booted(); break;
            case ("mac", "reset"):
                Restart();
                // An optional band word after "mac reset" selects the region.
                if (w.Length > 2) SetRegion(LoraWanRegion.Parse(w[2]));
                Reply("ok");
                break;
            case ("mac", "save") or ("mac", "resume"): Reply("ok"); break;
            // Only exactly four words are accepted; "mac set dr" with no value falls to the
            // default invalid_param.
            case ("mac", "set") when w.Length == 4:
            {
                string v = w[3];
                // For example, "mac set pwridx 6" fails the 0–5 range, so TxPowerIndex keeps its
                // value and the reply is invalid_param.
                bool ok = At(2) switch
                {
                    "deveui" => TryHex(v, 8) is { } eui && Done(() => DevEui = eui),
                    "appeui" => TryHex(v, 8) is { } app && Done(() => AppEui = app),
                    "appkey" => TryHex(v, 16) is { } key && Done(() => AppKey = key),
                    "nwkskey" => TryHex(v, 16) is { } nwk && Done(() => NwkSKey = nwk),
                    "appskey" => TryHex(v, 16) is { } apps && Done(() => AppSKey = apps),
                    "devaddr" => TryHex(v, 4) is { } a && Done(() => DevAddr = (uint)(a[0] << 24 | a[1] << 16 | a[2] << 8 | a[3])),
                    "dr" => int.TryParse(v, NumberStyles.Integer, ci, out int dr) && ValidDr(dr) && Done(() => DataRate = dr),
                    "pwridx" => int.TryParse(v, NumberStyles.Integer, ci, out int p) && p is >= 0 and <= 5 && Done(() => TxPowerIndex = p),
                    "adr" => At(3) is "on" or "off" && Done(() => Adr = At(3) == "on"),
                    _ => false,
                };
                Reply(ok ? "ok" : "invalid_param");
                break;
            }
            case ("mac", "get"):
                Reply(At(2) switch
                {
                    "deveui" => LoraWanCrypto.ToHex(DevEui),
                    "appeui" => LoraWanCrypto.ToHex(AppEui),
                    "devaddr" => DevAddr.ToString("X8", ci),
                    "dr" => DataRate.ToString(ci),
                    "adr" => Adr ? "on" : "off",
                    "upctr" => FCntUp.ToString(ci),
                    _ => "invalid_param",
                });
                break;
            case ("mac", "join") when At(2) == "otaa":
                Otaa = true;
                // The immediate "ok" only means the join started; accepted or denied comes later
                // through OnJoined.
                Reply(Join() switch { MacError.None => "ok", MacError.NoKeys => "keys_not_init", MacError.DutyCycle => "no_free_ch", _ => "busy" });
                break;
            case ("mac", "join") when At(2) == "abp":
                Otaa = false;
                // Both session keys must be non-zero. With no network exchange, "accepted" follows
                // "ok" straight away.
                Joined = NwkSKey.Any(b => b != 0) && AppSKey.Any(b => b != 0);
                Reply(Joined ? "ok" : "keys_not_init");
                if (Joined) Reply("accepted");
                break;
            case ("mac", "tx") when w.Length == 5 && At(2) is "cnf" or "uncnf":
            {
                // The payload is read as hex of half the word's length, so "0102" gives two bytes.
                if (!int.TryParse(w[3], NumberStyles.Integer, ci, out int port) || TryHex(w[4], w[4].Length / 2) is not { } data)
                {
                    Reply("invalid_param");
                    break;
                }
                _received = false;
                Reply(Send(port, data, At(2) == "cnf") switch
                {
                    MacError.None => "ok", MacError.NotJoined => "not_joined", MacError.DutyCycle => "no_free_ch",
                    MacError.Length => "invalid_data_len", _ => "busy",
                });
                break;
            }
            default:
                Reply("invalid_param");
                break;
        }
    }

    protected override void OnJoined(bool accepted) => Reply(accepted ? "accepted" : "denied");

    protected override void OnSent(bool confirmed, bool acknowledged)
    {
        // A confirmed uplink with no acknowledgement gives mac_err. Otherwise mac_tx_ok is sent
        // only if no mac_rx line already reported the downlink.
        if (confirmed && !acknowledged) Reply("mac_err");
        else if (!_received) Reply("mac_tx_ok");
    }

    protected override void OnDownlink(string window, int port, byte[] data, double rssi, double snr)
    {
        _received = true;
        Reply($"mac_rx {port.ToString(CultureInfo.InvariantCulture)} {LoraWanCrypto.ToHex(data)}");
    }
}
