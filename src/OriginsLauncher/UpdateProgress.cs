/*
 * Holds an update's status text, detail text and progress fraction, defaulting to -1.
 */
namespace OriginsLauncher {
    sealed class UpdateProgress {
        public string Status { get; set; }
        public string Detail { get; set; }
        public double Fraction { get; set; } = -1;
    }
}
