/*
 * One process-wide instance holding stereo readings; the Get methods return the settable
 * properties, which start at zero balance, zero width and 0.5 correlation.
 */
namespace StageSimWASAPI
{
    public class WASAPIPlugin
    {
        public static WASAPIPlugin Instance => _instance;
        public float GetStereoBalance() => StereoBalance;
        public float GetStereoWidth() => StereoWidth;
        public float GetPhaseCorrelation() => PhaseCorrelation;
        
        public float StereoBalance { get; set; } = 0f;
        public float StereoWidth { get; set; } = 0f;
        public float PhaseCorrelation { get; set; } = 0.5f;
        private static readonly WASAPIPlugin _instance = new WASAPIPlugin();
    }
}
