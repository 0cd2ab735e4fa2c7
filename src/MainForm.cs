/*
 * Keeps a Pending count in Settings and posts it to a server. A 30 ms timer polls three global
 * keys: plus and minus change the count at once. Interact counts only if a process whose name
 * starts with Game is running and, with SoundCheck on, a two-second recording of the sound card
 * output matches a learned template. Each change saves the settings and starts Sync, and a
 * 30-second timer starts it again. The template is learned from a three-second recording and
 * stored as JSON beside the settings.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.Wave;

class MainForm : Form {
    static readonly HttpClient Http = new HttpClient();
    static string TplPath => Path.Combine(Settings.Dir, "template.json");
    internal readonly Settings s = Settings.Load();
    internal readonly Label tally = new Label { Dock = DockStyle.Top, Height = 90 };
    readonly Label info = new Label { Dock = DockStyle.Bottom };
    readonly PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill };
    /// <summary>
    /// Holds the names of keys seen held at the last poll, so an action fires once per press.
    /// </summary>
    readonly HashSet<string> down = new HashSet<string>();
    float[][] tpl;
    /// <summary>
    /// Set while Sync runs, so a timer tick or a count during its awaits returns at once instead of
    /// posting again.
    /// </summary>
    bool busy;

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);

    public MainForm() {
        Text = "ChestZaehler";
        Height = 500;
        var learn = new Button { Text = "Chest-Sound lernen (jetzt Chest öffnen)", Dock = DockStyle.Bottom };
        learn.Click += (_, _) => Record(3, (clip, rate) => {
            try {
                tpl = SoundMatch.MakeTemplate(clip, rate);
                Directory.CreateDirectory(Settings.Dir);
                File.WriteAllText(TplPath, JsonSerializer.Serialize(tpl));
                info.Text = "Chest-Sound gelernt";
            } catch (ArgumentException e) { info.Text = e.Message; }
        });
        grid.SelectedObject = s;
        grid.PropertyValueChanged += (_, _) => s.Save();
        Controls.AddRange(new Control[] { grid, tally, learn, info });
        // A missing or unreadable file leaves tpl null, and Interact then asks for a sound to be
        // learned.
        try { tpl = JsonSerializer.Deserialize<float[][]>(File.ReadAllText(TplPath)); } catch { }
        Load += (_, _) => {
            new System.Windows.Forms.Timer { Interval = 30000, Enabled = true }.Tick += (_, _) => _ = Sync();
            new System.Windows.Forms.Timer { Interval = 30, Enabled = true }.Tick += (_, _) => {
                Key(s.PlusKey, () => Count(1));
                Key(s.MinusKey, () => Count(-1));
                Key(s.InteractKey, Interact);
            };
            _ = Sync();
        };
    }

    // Acts when the key goes down, not again while it is held.
    void Key(string name, Action act) {
        // Bit 0x8000 means the key is down now. A name that parses to no Keys value counts as
        // released.
        if (!(Enum.TryParse(name, true, out Keys k) && (GetAsyncKeyState((int)k) & 0x8000) != 0)) down.Remove(name);
        else if (down.Add(name)) act();
    }

    void Interact() {
        // A process may end before its name is read.
        if (!Process.GetProcesses().Any(p => { try { return p.ProcessName.StartsWith(s.Game); } catch { return false; } })) return;
        if (!s.SoundCheck) Count(1);
        else if (tpl == null) info.Text = "Noch kein Chest-Sound gelernt";
        else Record(2, (clip, rate) => { if (SoundMatch.Score(tpl, clip, rate) >= s.SoundThreshold) Count(1); });
    }

    void Count(int n) {
        s.Pending += n;
        s.Save();
        grid.Refresh();
        _ = Sync();
    }

    // Records the sound card's output for secs seconds, mixed down to mono.
    void Record(double secs, Action<float[], int> done) {
        var cap = new WasapiLoopbackCapture();
        var clip = new List<float>();
        cap.DataAvailable += (_, e) => {
            int ch = cap.WaveFormat.Channels;
            // Reads 4-byte float samples one whole frame at a time and averages the channels, e.g.
            // stereo values 0.2 and 0.4 give 0.3.
            for (int i = 0; i + 4 * ch <= e.BytesRecorded; i += 4 * ch)
                clip.Add(Enumerable.Range(0, ch).Sum(c => BitConverter.ToSingle(e.Buffer, i + 4 * c)) / ch);
        };
        cap.RecordingStopped += (_, _) => { cap.Dispose(); done(clip.ToArray(), cap.WaveFormat.SampleRate); };
        var t = new System.Windows.Forms.Timer { Interval = (int)(secs * 1000), Enabled = true };
        // The timer disposes itself first, so the stop runs only once.
        t.Tick += (_, _) => { t.Dispose(); cap.StopRecording(); };
        cap.StartRecording();
    }

    // Posts Pending and shows the answer; one post at a time, so no count is sent twice.
    internal async Task Sync() {
        if (busy) return;
        busy = true;
        try {
            do {
                // Only the sent amount n is subtracted, so counts added during the post stay in
                // Pending and the loop sends them next. E.g. 2 are sent, 1 more arrives, 1 is left
                // and posted again.
                int n = s.Pending;
                // A refused post, e.g. one with an empty name, throws here and leaves Pending
                // untouched for the next try.
                var r = (await Http.PostAsJsonAsync(s.Server.TrimEnd('/') + "/count", new { name = s.Name, token = s.Token, count = n })).EnsureSuccessStatusCode();
                var st = await r.Content.ReadFromJsonAsync<Stats>();
                s.Pending -= n;
                s.Save();
                grid.Refresh();
                tally.Text = $"Gesamt: {st.total}, heute: {st.todayTotal}\n" + string.Join("\n", st.players.Select(p => $"{p.name}: {p.count} (heute {p.today})"));
            } while (s.Pending != 0);
        } catch (Exception e) {
            tally.Text = "Sync fehlgeschlagen, Zähler bleibt: " + e.Message;
        }
        busy = false;
    }
}
