using System;
using System.Collections.Generic;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Engine;

/// <summary>
/// Mixes what the circuit's sound sources (<see cref="IAudioEmitter"/>: buzzers, tone pins) emit.
/// There is no sound device behind it: each frame the engine has it render the frame into
/// <see cref="LastBlock"/>, which a player could send to one; the mute and master volume the
/// App sets apply to that mix.
/// </summary>
public sealed class AudioEngine
{
    private readonly List<IAudioEmitter> _sources = new();

    public bool IsMuted { get; set; }
    public float MasterVolume { get; set; } = 0.8f;
    public int SampleRate { get; set; } = 22050;

    public IReadOnlyList<IAudioEmitter> Sources => _sources;

    /// <summary>The samples of the last rendered frame (−1..1).</summary>
    public float[] LastBlock { get; private set; } = [];

    public void SetSources(IEnumerable<IAudioEmitter> sources)
    {
        _sources.Clear();
        _sources.AddRange(sources);
    }

    /// <summary>The mixed sample at a simulated time: the active sources summed, times the master volume, clipped.</summary>
    public float Mix(double time)
    {
        if (IsMuted) return 0f;
        float sum = 0f;
        foreach (var s in _sources)
            if (s.IsActive) sum += s.GenerateSample(time);
        return Math.Clamp(sum * MasterVolume, -1f, 1f);
    }

    /// <summary>
    /// Renders one wall-clock frame of sound from the simulated span [from, to]: the span is spread
    /// over the frame, so a sped-up simulation sounds higher, as a tape played fast does.
    /// </summary>
    public void Render(double from, double to, double frameSeconds)
    {
        int n = (int)Math.Round(frameSeconds * SampleRate);
        if (LastBlock.Length != n) LastBlock = new float[n];
        bool any = false;
        foreach (var s in _sources) any |= s.IsActive;
        for (int i = 0; i < n; i++)
            LastBlock[i] = any ? Mix(from + (to - from) * i / n) : 0f;
    }
}
