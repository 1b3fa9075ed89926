/*
 * Declares the option enums the workflow chooses between, each member with an explicit integer
 * value starting at zero, so a stored or passed number keeps its meaning if members are reordered.
 */
namespace WelleTro {
    public enum RequiredFootageQualityFallbackMode {
        /// <summary>
        /// None is 0, so it is the value an uninitialised field of this type holds.
        /// </summary>
        None = 0,
        AiUpscale = 1,
        ReviewLater = 2,
        AllowBelowMinimum = 3,
    }
    public enum SourceInputKind {
        WebUrl = 0,
        LocalMedia = 1,
    }
    public enum EditorialCandidateSearchMode {
        Alternatives = 0,
        Earlier = 1,
        Later = 2,
    }
    public enum AiUpscaleResumeMode {
        Resume = 0,
        Restart = 1,
    }
    public enum AiVideoUpscaleTarget {
        /// <summary>Standard 16:9 UHD: 3840×2160.</summary>
        UltraHd2160 = 0,
        /// <summary>Double detected dimensions.</summary>
        DoubleSize = 1,
    }
    public enum AiUpscaleResumePromptChoice {
        Continue = 0,
        Restart = 1,
        Forget = 2,
        Later = 3,
    }
}
namespace WelleTro {
    public enum FcCaptureKind {
        Monitor = 0,
        Window = 1,
        Region = 2,
    }
    public enum FcCaptureAudioMode {
        /// <summary>
        /// Zero is the default, so capture without audio is what an unset value means.
        /// </summary>
        None = 0,
        SystemAudio = 1,
        Microphone = 2,
        SystemAndMicrophone = 3,
    }
}
