// Stand-in for NAudio's WasapiLoopbackCapture off Windows: the WAV file LOOPBACK_WAV, read at each start, plays in
// real time as 32-bit float; then silence.
namespace NAudio.Wave;

class WasapiLoopbackCapture : IDisposable {
    readonly SynchronizationContext ctx = SynchronizationContext.Current ?? new SynchronizationContext();
    volatile bool stop;
    /// <summary>
    /// Starts as 48 kHz stereo float and takes the file's rate and channels at StartRecording,
    /// whereas NAudio reports the device's mix format.
    /// </summary>
    public WaveFormat WaveFormat { get; private set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public event EventHandler<WaveInEventArgs> DataAvailable;
    public event EventHandler<StoppedEventArgs> RecordingStopped;

    public void StartRecording() {
        var path = Environment.GetEnvironmentVariable("LOOPBACK_WAV");
        var wav = File.Exists(path) ? new WaveFileReader(path) : null;
        var src = wav?.ToSampleProvider();
        WaveFormat = src?.WaveFormat ?? WaveFormat;
        new Thread(() => {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (long sent = 0, due; !stop; sent = due) {
                Thread.Sleep(10);
                due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate);
                var buf = new float[(due - sent) * WaveFormat.Channels];
                src?.Read(buf, 0, buf.Length);
                var bytes = new byte[buf.Length * 4];
                Buffer.BlockCopy(buf, 0, bytes, 0, bytes.Length);
                DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
            }
            wav?.Dispose();
            ctx.Post(_ => RecordingStopped?.Invoke(this, new StoppedEventArgs()), null);
        }).Start();
    }

    public void StopRecording() => stop = true;

    public void Dispose() => stop = true;
}
