/*
 * Captures a timed series of snapshots of a schematic canvas and returns them as one animated GIF
 * byte array. Each loop step renders the canvas on the UI thread into a bitmap, converts it to
 * RGBA bytes and keeps it in memory. Once the loop ends, quantizing and GIF encoding run on a
 * thread-pool thread. IsRecording blocks a second session while one is active. StopRecording
 * cancels the shared token source so the loop ends early, and the frames already taken are still
 * encoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Bastion.App.Controls;
using Bastion.Core.Export;
using SkiaSharp;

namespace Bastion.App.Services.Export;

public class SimulationFrameRecorder
{
    private readonly ColorQuantizer _quantizer = new();
    private System.Threading.CancellationTokenSource? _recordCts;

    public bool IsRecording { get; private set; }
    public int CapturedFramesCount { get; private set; }
    public double RecordedDurationSeconds { get; private set; }

    public event Action<int, double>? ProgressUpdated;

    public async Task<byte[]> RecordCanvasAnimationAsync(SchematicCanvas canvas, int durationSeconds = 3, int targetFps = 15, double scale = 1.0)
    {
        if (canvas == null) throw new ArgumentNullException(nameof(canvas));
        if (IsRecording) throw new InvalidOperationException("A recording session is already active.");

        IsRecording = true;
        CapturedFramesCount = 0;
        RecordedDurationSeconds = 0.0;
        _recordCts = new System.Threading.CancellationTokenSource();

        // Integer division: 15 fps gives 66 ms, used both as the wait between captures and as each
        // GIF frame's delay. The frame count 3 s at 15 fps gives 45 loop steps.
        int frameIntervalMs = 1000 / targetFps;
        int totalFrames = durationSeconds * targetFps;
        var rawFrames = new System.Collections.Generic.List<byte[]>();
        int frameWidth = 0;
        int frameHeight = 0;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            for (int i = 0; i < totalFrames; i++)
            {
                if (_recordCts.Token.IsCancellationRequested) break;

                byte[]? frameRgba = null;
                int capturedW = 0;
                int capturedH = 0;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Size is the canvas bounds times scale, with a floor of 200 by 150 pixels;
                    // e.g. 300 by 200 bounds at scale 0.5 give 200 by 150. The DPI below is scaled
                    // by the same factor.
                    int bw = Math.Max(200, (int)Math.Round(canvas.Bounds.Width * scale));
                    int bh = Math.Max(150, (int)Math.Round(canvas.Bounds.Height * scale));

                    capturedW = bw;
                    capturedH = bh;

                    using var rtb = new RenderTargetBitmap(new Avalonia.PixelSize(bw, bh), new Avalonia.Vector(96.0 * scale, 96.0 * scale));
                    rtb.Render(canvas);

                    using var ms = new System.IO.MemoryStream();
                    rtb.Save(ms);
                    ms.Position = 0;

                    using var skBmp = SKBitmap.Decode(ms);
                    if (skBmp != null)
                    {
                        // Converted to Rgba8888 so the byte order matches the isBgra: false passed
                        // to the quantizer.
                        using var rgbaBmp = skBmp.Copy(SKColorType.Rgba8888);
                        frameRgba = rgbaBmp?.Bytes;
                    }
                });

                // A frame that fails to decode is dropped and not counted, but progress is still
                // reported for that step.
                if (frameRgba != null)
                {
                    rawFrames.Add(frameRgba);
                    frameWidth = capturedW;
                    frameHeight = capturedH;
                    CapturedFramesCount++;
                }

                RecordedDurationSeconds = sw.Elapsed.TotalSeconds;
                ProgressUpdated?.Invoke(CapturedFramesCount, RecordedDurationSeconds);

                // The delay follows the capture, so each step lasts capture time plus the
                // interval; RecordedDurationSeconds reports the measured time instead. The delay
                // does not observe the token, so a stop takes effect only after it ends.
                await Task.Delay(frameIntervalMs);
            }

            return await Task.Run(() =>
            {
                using var outputStream = new System.IO.MemoryStream();
                // The encoder is disposed at the end of this inner block, before ToArray reads
                // outputStream.
                using (var gifEncoder = new GifEncoder(outputStream, leaveOpen: true))
                {
                    gifEncoder.SetRepeat(0);

                    foreach (var rgba in rawFrames)
                    {
                        var quantized = _quantizer.Quantize(rgba, frameWidth, frameHeight, isBgra: false);
                        gifEncoder.AddFrame(quantized.IndexedPixels, quantized.PaletteRgb, frameWidth, frameHeight, frameIntervalMs);
                    }
                }

                return outputStream.ToArray();
            });
        }
        finally
        {
            // Runs after success, cancellation or an exception, so a new recording can start
            // afterwards.
            IsRecording = false;
            _recordCts?.Dispose();
            _recordCts = null;
        }
    }

    /// <summary>
    /// Does nothing when no recording is active, since the token source is null then.
    /// </summary>
    public void StopRecording() => _recordCts?.Cancel();
}
