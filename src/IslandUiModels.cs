/*
 * Enumerations for the island HUD's display states and translation output modes.
 */
namespace SpeechTranslatorHUD;

public enum IslandState
{
    CompactPill,
    ActiveSpeech,
    ExpandedSheet
}

public enum TranslationHudMode
{
    SubtitlesOnly,
    DubbingOnly,
    DualMode
}
