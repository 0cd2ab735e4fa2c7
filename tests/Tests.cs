using Xunit;

// The tally needs the stand-in on localhost:5000 (.ci/run starts it).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests {
    [Fact]
    public void MissingBrokenOrNullSettingsGiveDefaults() {
        var path = Path.Combine(Settings.Dir, "settings.json");
        new Settings { Name = "bob", Pending = 3 }.Save();
        var s = Settings.Load();
        Assert.Equal(("bob", 3), (s.Name, s.Pending));
        foreach (var text in new[] { "{kaputt", "null", null }) {
            if (text == null) File.Delete(path); else File.WriteAllText(path, text);
            s = Settings.Load();
            Assert.Equal(("", 0, "F8"), (s.Name, s.Pending, s.PlusKey));
        }
    }

    // The window's thread runs the continuations.
    static MainForm Sync(string name) {
        var f = new MainForm();
        (f.s.Server, f.s.Name, f.s.Pending) = ("http://localhost:5000", name, 2);
        // Without pumping messages, the posted continuations never run.
        for (var t = f.Sync(); !t.IsCompleted;) Application.DoEvents();
        return f;
    }

    [Fact]
    public void TallyTakesTheCountOrKeepsItWhenRefused() {
        // A fresh name has no earlier token or count on the server, so its line shows exactly 2.
        var name = Guid.NewGuid().ToString("N");
        var f = Sync(name);
        Assert.Equal(0, f.s.Pending);
        Assert.Contains(name + ": 2 (heute 2)", f.tally.Text);
        // The server refuses an empty name, so the 2 stay pending.
        f = Sync("");
        Assert.Equal(2, f.s.Pending);
        Assert.StartsWith("Sync fehlgeschlagen", f.tally.Text);
    }

    static readonly Random Rnd = new Random(1);

    // Noise, with a one-second chirp from f0 to f1 Hz after lead seconds.
    static float[] Clip(double lead, double secs, double f0 = 0, double f1 = 0) => Enumerable.Range(0, (int)(secs * 44100)).Select(i => {
        double t = i / 44100.0 - lead;
        // The phase (f0 + (f1 - f0)/2·t)·t gives a frequency rising linearly from f0 at t = 0 to
        // f1 at t = 1, laid over noise within ±0.025.
        return (float)(0.05 * (Rnd.NextDouble() - 0.5) + (t >= 0 && t < 1 ? Math.Sin(2 * Math.PI * (f0 + (f1 - f0) / 2 * t) * t) : 0));
    }).ToArray();

    [Fact]
    public void TemplateMatchesItsSoundLaterInALongerClipOnly() {
        var tpl = SoundMatch.MakeTemplate(Clip(0.3, 1.6, 400, 1900), 44100);
        // The same rising chirp placed later in a longer clip must match, while a falling 3500 to
        // 2000 Hz chirp must not.
        Assert.True(SoundMatch.Score(tpl, Clip(1.2, 2.7, 400, 1900), 44100) >= new Settings().SoundThreshold);
        Assert.True(SoundMatch.Score(tpl, Clip(1.2, 2.7, 3500, 2000), 44100) < new Settings().SoundThreshold);
        Assert.Equal(-1, SoundMatch.Score(tpl, Clip(0, 0.5), 44100));
        Assert.Throws<ArgumentException>(() => SoundMatch.MakeTemplate(Clip(0, 0.5), 44100));
    }
}
