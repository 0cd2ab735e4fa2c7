/*
 * Holds user configuration that is read from a JSON file in the user's application-data folder and
 * written back on demand. Load never throws and falls back to the defaults.
 */
using System.Text.Json;

// Persistent config (%AppData%\ChestZaehler\settings.json)
class Settings {
    public string Server { get; set; } = "https://tally.example";
    public string Name { get; set; } = "";
    public int Pending { get; set; }
    public string Token { get; set; } = "";
    public string Game { get; set; } = "FortniteClient";
    public string InteractKey { get; set; } = "E";
    public string PlusKey { get; set; } = "F8";
    public string MinusKey { get; set; } = "F9";
    public bool SoundCheck { get; set; } = true;
    public double SoundThreshold { get; set; } = 0.6;
    public double[] Region { get; set; } = new double[] { 0.45, 0.40, 0.35, 0.35 };

    public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChestZaehler");
    static string FilePath => Path.Combine(Dir, "settings.json");

    public static Settings Load() {
        // A missing or malformed file, or one holding JSON null, gives fresh defaults, and
        // properties missing from the file keep their initializer values.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { return new Settings(); }
    }
    public void Save() {
        // Creating the folder first lets the very first save succeed.
        Directory.CreateDirectory(Dir);
        // Each save overwrites the whole file with indented JSON.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
