namespace MelraZo.Common.Abstractions;

/// <summary>
/// The host app's logger.
/// </summary>
public interface ICortexLogger
{
    void Warn(Exception ex, string message);
    void Warn(string message);
}

/// <summary>
/// The host app's version and data folder.
/// </summary>
public interface ICortexEnvironment
{
    Version Version { get; }
    string DataDirectory { get; }
}

/// <summary>
/// The host app's feedback settings: a group of files a feedback category attaches.
/// </summary>
public interface ICortexFeedbackConfig
{
    /// <summary>
    /// The group of that name with its file paths expanded, or null when there is none and
    /// <paramref name="required"/> is false.
    /// </summary>
    CortexFeedbackGroup GetExpandedGroup(string name, bool required);
}

public class CortexFeedbackGroup
{
    public List<string> Files { get; set; } = [];
}
