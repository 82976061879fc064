/*
 * Plain settings classes that are stored with the rest of the configuration: the license entry, a
 * cache of the last license check and trial times, the local speech/chat service, and the dispatch
 * target. It also defines ILicenseAccess, the module gate that callers query through Allows or
 * through the Require extension.
 */
namespace AnrufPilot.Core;

public sealed class LicenseSettings
{
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
}

/// <summary>
/// All timestamps are DateTimeOffset values and default to DateTimeOffset.MinValue until they are
/// set. Stored inside AppData, not Settings.
/// </summary>
public sealed class LicenseCache
{
    public string TokenHash { get; set; } = "";
    public DateTimeOffset VerifiedUtc { get; set; }
    public bool Active { get; set; }
    public DateTimeOffset TrialStartedUtc { get; set; }
    public DateTimeOffset TrialLastSeenUtc { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }

    public DateTimeOffset UntilUtc { get; set; }
}

public sealed class LocalSettings
{
    /// <summary>
    /// Defaults to a loopback address, so the service is expected on the same machine unless
    /// configured otherwise.
    /// </summary>
    public string Endpoint { get; set; } = "http://127.0.0.1:8765/";
    public string AccessToken { get; set; } = "";
    public string TtsModel { get; set; } = "Qwen/Qwen3-TTS-12Hz-1.7B-CustomVoice";
    public string Speaker { get; set; } = "Serena";
    public string ChatModel { get; set; } = "qwen3.5:9b";
    public string RecognitionModel { get; set; } = "small";
    /// <summary>
    /// SilenceMs is in milliseconds and ResponseTimeoutSeconds in seconds; defaults are 700 ms and
    /// 45 s.
    /// </summary>
    public int SilenceMs { get; set; } = 700;
    public int NoiseThreshold { get; set; } = 450;
    public int ResponseTimeoutSeconds { get; set; } = 45;
    public bool AutoStart { get; set; } = true;
}

public sealed class DispatchSettings
{
    public string Name { get; set; } = "Eigener Dispatch";
    public string Url { get; set; } = "";
    public string BearerToken { get; set; } = "";
    /// <summary>
    /// Both flags default to false, so a fresh configuration neither sends HTTP requests nor books
    /// automatically.
    /// </summary>
    public bool HttpEnabled { get; set; }
    public bool AutomaticBooking { get; set; }
}

public interface ILicenseAccess
{
    bool Allows(string module);
}

public static class LicenseAccessExtensions
{
    /// <summary>
    /// Extension method (net48 has no default interface methods): every implementation gets it and
    /// only has to provide Allows; an unlicensed module throws InvalidOperationException, with the
    /// module name in the message.
    /// </summary>
    public static void Require(this ILicenseAccess access, string module)
    {
        if (!access.Allows(module)) throw new InvalidOperationException(
            "Modul nicht freigeschaltet: " + module + ". Unter Lizenz & Module die Lizenz abrufen.");
    }
}

/// <summary>
/// Denies every module, so Require on this instance throws for any module name.
/// </summary>
public sealed class BasicLicense : ILicenseAccess
{
    public bool Allows(string module) => false;
}
