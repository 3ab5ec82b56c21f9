namespace ElnoFen.Models
{
    // A public HF receiver from the KiwiSDR list.
    public class Receiver
    {
        // Without a trailing slash: "/?f=" is appended to open a frequency.
        public string Url { get; set; } = "";
        public string Display { get; set; } = "";
        public string Loc { get; set; } = "";
        // Null when the list gives no position.
        public double? Lat { get; set; }
        public double? Lng { get; set; }
        public int Users { get; set; }
        public int UsersMax { get; set; }
        public int Free => Math.Max(0, UsersMax - Users);
        public int Snr { get; set; }
        public bool Offline { get; set; }
    }
}
