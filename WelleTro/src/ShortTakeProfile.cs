namespace WelleTro;

/// <summary>
/// One sampling profile for a retake of a very short narration line: steadier expressiveness,
/// CFG weight, temperature and repetition penalty than the normal take.
/// </summary>
public sealed record ShortTakeProfile(double Expressiveness, double CfgWeight, double Temperature, double RepetitionPenalty);
