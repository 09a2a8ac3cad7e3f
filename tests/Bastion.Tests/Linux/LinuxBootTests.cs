/*
 * Boots firmware images read from fixed system paths, so the tests need those files installed.
 * Start builds an Rv64Program for the board that LinuxRig.Build makes from the parameters, with a
 * TestRvHost whose UART0 is the console. RunUntil advances simulated time in steps while searching
 * the console text, and Type queues keystrokes on the UART0 input. Each test chains RunUntil
 * calls, passing the end of the previous match, so each text is looked for only after the one
 * before it.
 */
using System.Diagnostics;
using System.Text;
using Bastion.Tests.RiscV;
using Bastion.Simulation.Mcu.RiscV64;

namespace Bastion.Tests.Linux;

/// <summary>
/// Boots Debian's RISC-V firmware (packages u-boot-qemu and opensbi) on the virt machine, through
/// the parameters a Linux board carries and the program the engine runs for it.
/// </summary>
public sealed class LinuxBootTests
{
    private const string UBoot = "/usr/lib/u-boot/qemu-riscv64_smode/u-boot.bin";
    private const string OpenSbi = "/usr/lib/riscv64-linux-gnu/opensbi/generic/fw_jump.bin";

    private static (Rv64Program Program, TestRvHost Host) Start(Dictionary<string, object> parameters)
    {
        var host = new TestRvHost();
        var program = new Rv64Program(() => LinuxRig.Build(parameters), host);
        program.Reset(0);
        // A board that fails to load stops the test here instead of running out the time limit.
        Assert.Null(program.Error);
        return (program, host);
    }

    /// <summary>Runs in 10 ms steps until the console shows the text after position from, for at most 25 s of real time.</summary>
    private static int RunUntil(Rv64Program program, TestRvHost host, string text, int from = 0)
    {
        // The 25 s limit is real time, separate from the simulated clock in now.
        var clock = Stopwatch.StartNew();
        double now = 0;
        while (clock.Elapsed.TotalSeconds < 25 && !program.Halted)
        {
            int at = Output(host).IndexOf(text, from, StringComparison.Ordinal);
            // Returns the index just past the match; for example, a 5-character text found at 100
            // returns 105, which the next call takes as from.
            if (at >= 0) return at + text.Length;
            program.Run(now, 0.01);
            now += 0.01;
        }
        Assert.Fail($"\"{text}\" did not appear ({program.Describe()}); console:\n{Output(host)}");
        // Assert.Fail throws, so this return is never reached.
        return -1;
    }

    /// <summary>
    /// Latin1 maps each byte to one character, so string positions are byte positions and no byte
    /// is ever rejected.
    /// </summary>
    private static string Output(TestRvHost host) => Encoding.Latin1.GetString(host.Uart0.ToArray());

    /// <summary>
    /// A "\r" in the text acts as the Enter key at the U-Boot prompt.
    /// </summary>
    private static void Type(TestRvHost host, string text) { foreach (byte b in Encoding.ASCII.GetBytes(text)) host.Uart0Input.Enqueue(b); }

    [Fact]
    public void UBootFromTheKernelParameterReachesItsPromptAndAnswersACommand()
    {
        // 134217728 bytes is 128 × 1024 × 1024, that is, 128 MiB of RAM.
        var (program, host) = Start(new() { ["kernel"] = UBoot, ["ramBytes"] = 134217728 });
        RunUntil(program, host, "U-Boot 2023.01");
        int at = RunUntil(program, host, "Hit any key to stop autoboot");
        // Any key stops the autoboot countdown; the space is sent only after the countdown message
        // has shown.
        Type(host, " ");
        at = RunUntil(program, host, "=> ", at);
        Type(host, "version\r");
        // The banner is searched for only after the prompt, so the boot banner seen earlier does
        // not count as the command's answer.
        RunUntil(program, host, "U-Boot 2023.01", at);
    }

    [Fact]
    public void OpenSbiAsTheMachineModeFirmwareShowsItsBannerAndStartsTheKernel()
    {
        var (program, host) = Start(new() { ["kernel"] = UBoot, ["opensbi"] = OpenSbi, ["ramBytes"] = 134217728, ["harts"] = 2 });
        int at = RunUntil(program, host, "OpenSBI v1.1");
        // The hart count OpenSBI reports must match the "harts" parameter.
        at = RunUntil(program, host, "Platform HART Count       : 2", at);
        RunUntil(program, host, "U-Boot 2023.01", at);
    }
}
