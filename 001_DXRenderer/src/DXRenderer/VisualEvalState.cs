namespace DXRenderer;

/// <summary>
/// The audio state the behaviour graph's conditions read (VisualConditionEvaluator), taken from
/// one analysis frame by VisualDirectorBot.Compose.
/// </summary>
public class VisualEvalState
{
    public float Overall, BeatIntensity, KickLevel, BPM, SectionConfidence, BeatAnticipation;
    public float Transient, SpectralClarity, MotionPersistence, PhraseBeat;
    public int Section;
    public bool BeamsActive, LasersActive;
}
