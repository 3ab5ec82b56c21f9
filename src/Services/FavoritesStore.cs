using System.IO;
using System.Text.Json;
using ElnoFen.Models;

namespace ElnoFen.Services
{
    // The user's favorite stations, kept in favorites.json beside the app's WebView2 folder.
    public class FavoritesStore
    {
        private readonly string _file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELDANIX Software Works",
            "MELDANIX RadioGlobe",
            "favorites.json");

        public List<Station> Items { get; }

        public FavoritesStore()
        {
            Items = File.Exists(_file)
                ? JsonSerializer.Deserialize<List<Station>>(File.ReadAllText(_file)) ?? new List<Station>()
                : new List<Station>();
        }

        public bool Contains(string id) => Items.Any(s => s.Id == id);

        // Adds the station, or removes the one with its Id, and saves the list.
        public void Toggle(Station station)
        {
            if (Items.RemoveAll(s => s.Id == station.Id) == 0) Items.Add(station);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(Items));
        }
    }
}
