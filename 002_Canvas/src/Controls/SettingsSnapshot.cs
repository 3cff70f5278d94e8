/*
 * Holds one set of settings values: on/off flags, float levels and scales, a version string, and
 * an ordered list of key and display-text pairs.
 */
namespace Controls;
/// <summary>
/// Record equality compares Policy by list reference, not by its contents, so two snapshots built
/// with separate but identical lists are unequal.
/// </summary>
internal sealed record SettingsSnapshot(
    bool Music,
    bool Sfx,
    bool Notify,
    bool PushAd,
    bool PushNight,
    float UiScale,
    float BgmVol,
    float SfxVol,
    float ChatOpacity,
    float DisplayScale,
    bool BroadcastMusic,
    bool MicOff,
    bool VoiceHidden,
    bool PhotoHidden,
    bool Mirror,
    bool ClassicUi,
    bool PhotoFrame,
    bool AutoTranslate,
    bool ScreenFx,
    bool RememberPanelPos,
    bool HideTitleBar,
    bool OtherMagicSfx,
    bool AccountLinked,
    string Version,
    System.Collections.Generic.List<(string Key, string Display)> Policy);
