/*
 * Defines an immutable progress snapshot whose fraction is clamped.
 */
namespace Aurora.Core;

/// <summary>进度快照。</summary>
public sealed record ProgressSnapshot(
    ProgressStage Stage,
    string StageText,
    string Detail,
    long Done,
    long Total,
    double Overall,      // 0~1
    double BytesPerSecond,
    int FilesDone,
    int FilesTotal,
    TimeSpan Elapsed)
{
    /// <summary>
    /// A single shared instance at the Idle stage, with every count zero.
    /// </summary>
    public static ProgressSnapshot Empty { get; } = new(ProgressStage.Idle, "", "", 0, 0, 0, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// For example, Done 150 and Total 100 gives 1.0; a Total of 0 gives 0 without dividing.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp(Done / (double)Total, 0, 1);
}
