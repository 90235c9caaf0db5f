/*
 * Remembers a position in seconds per key, read once from a JSON file under local application data
 * when constructed and rewritten whole on each accepted save; a missing or malformed file yields
 * an empty map.
 */
using System.Text.Json;

namespace FenvaRa.Native;

internal sealed class ProgressStore
{
    private readonly Dictionary<string, double> positions;
    private readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvaRa", "progress.json");

    public ProgressStore()
    {
        try
        {
            positions = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(path)) ?? [];
        }
        catch (IOException)
        {
            positions = [];
        }
        catch (JsonException)
        {
            positions = [];
        }
    }

    public double Get(string key) => positions.GetValueOrDefault(key);

    public void Save(string key, double seconds)
    {
        // Blank keys, NaN, infinities and positions under one second are dropped without touching
        // the file.
        if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(seconds) || seconds < 1) return;
        positions[key] = seconds;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(positions));
        // Writing a temporary file first leaves the old file intact if the write fails.
        File.Move(temporary, path, overwrite: true);
    }
}
