/*
 * Gives typed, read-only access to the localized text used by the media validation code: every
 * public string property fetches one entry from the embedded
 * "ArchiveWitness.App.Text.Outcomes_Media" resources through a single shared ResourceManager. The
 * manager is created lazily on first use and then reused, and each lookup passes the class-wide
 * culture field, which is null unless Culture is set. Nothing is cached per string, so each read
 * goes back to the manager. No call order is needed: any property can be read first, because
 * reading it builds the manager.
 */
namespace ArchiveWitness.App.Text;

/// <summary>
/// Localized resources for the Media bounded context.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class Outcomes_Media
{
    /// <summary>
    /// Cached manager for this class only; it stays null until the ResourceManager getter first
    /// runs, and every later property read reuses the same instance.
    /// </summary>
    private static global::System.Resources.ResourceManager resourceMan;

    /// <summary>
    /// Culture passed to every lookup; it is null by default, and GetString treats null as the
    /// calling thread's CurrentUICulture at the moment of the read, so text follows the UI culture
    /// unless Culture is assigned.
    /// </summary>
    private static global::System.Globalization.CultureInfo resourceCulture;

    /// <summary>
    /// Every member is static, so no instance is ever needed; the internal constructor keeps code
    /// outside this assembly from creating one.
    /// </summary>
    internal Outcomes_Media()
    {
    }

    /// <summary>
    /// Each property here works the same way: its getter calls GetString with a key string equal to
    /// its own name, plus the shared culture. The lookup walks the ResourceManager fallback chain
    /// (for example fr-CA, then fr, then the neutral resources) and returns null if none of them
    /// has the key. The key is a separate literal, so renaming the property does not rename the
    /// key.
    /// </summary>
    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacDecodedAudioMd5_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacDecodedAudioMd5_Text", resourceCulture); } }

    /// <summary>
    /// Each numbered Variant property is its own resource entry with its own key; reading it
    /// returns only that entry and never falls back to the unnumbered key above it.
    /// </summary>
    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacDecodedAudioMd5_Text_Variant2 { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacDecodedAudioMd5_Text_Variant2", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacFrameCrcChecks_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacFrameCrcChecks_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacFrameCrcVerification_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacFrameCrcVerification_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacIntegrity_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_FlacIntegrity_Text", resourceCulture); } }

    /// <summary>
    /// Every FfmpegMediaValidator property returns the stored text unchanged; if an entry contains
    /// format placeholders, the code that reads the property has to fill them, because no
    /// formatting happens here.
    /// </summary>
    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedAudio_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedAudio_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text", resourceCulture); } }

    /// <summary>
    /// The Variant2 through Variant6 entries for one message are looked up independently, so a
    /// missing or misspelled variant key yields null for that variant alone while the others still
    /// resolve.
    /// </summary>
    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant2 { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant2", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant3 { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant3", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant4 { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant4", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant5 { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant5", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant6 { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacDecodedCompletely_Text_Variant6", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacNativeIntegrity_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_CheckFlacIntegrityAsync_TheFlacNativeIntegrity_Text", resourceCulture); } }

    /// <summary>
    /// The key is read on every access rather than once, so a change to Culture or to the thread UI
    /// culture takes effect on the next read of this property.
    /// </summary>
    public static string Media_FfmpegMediaValidator_FfmpegMediaValidator_ExplicitToolPaths_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_FfmpegMediaValidator_ExplicitToolPaths_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_FinalizeAgainstSource_TheFileChangedDuring_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_FinalizeAgainstSource_TheFileChangedDuring_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_FirstNonEmptyLine_TheToolReturnedNo_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_FirstNonEmptyLine_TheToolReturnedNo_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_LoadInfoAsync_ArchiveWitnessCouldNot_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_LoadInfoAsync_ArchiveWitnessCouldNot_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_LoadInfoAsync_CompatibilityCheckPassedFor_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_LoadInfoAsync_CompatibilityCheckPassedFor_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegAndFfprobeMust_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegAndFfprobeMust_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegOrFfprobeDid_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegOrFfprobeDid_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegToolVersionDiscovery_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegToolVersionDiscovery_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_LoadInfoAsync_TheSelectedFfmpegPair_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_LoadInfoAsync_TheSelectedFfmpegPair_Text", resourceCulture); } }

    /// <summary>
    /// Values are looked up with the shared culture only; no per-call culture can be given through
    /// these properties, so a message needed in another language means setting Culture for the
    /// whole class first.
    /// </summary>
    public static string Media_FfmpegMediaValidator_PcmCodecForBitsPerSample_UnsupportedFlacBitDepth_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_PcmCodecForBitsPerSample_UnsupportedFlacBitDepth_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_TimeoutDiagnostic_ExceededTheConfiguredTimeout_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_TimeoutDiagnostic_ExceededTheConfiguredTimeout_Text", resourceCulture); } }

    /// <summary>
    /// Keys ending in _error are looked up exactly like the _Text keys; the suffix is part of the
    /// key name and does not change how the value is fetched.
    /// </summary>
    public static string Media_FfmpegMediaValidator_TryReadFlacStreamInfo_TheFileIsToo_error { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_TryReadFlacStreamInfo_TheFileIsToo_error", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_TryReadFlacStreamInfo_TheFlacStreamMarker_error { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_TryReadFlacStreamInfo_TheFlacStreamMarker_error", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_TryReadFlacStreamInfo_TheRequiredFirstFlac_error { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_TryReadFlacStreamInfo_TheRequiredFirstFlac_error", resourceCulture); } }

    /// <summary>
    /// A null return means the key was found in no culture in the fallback chain; callers that
    /// concatenate or format the result get no exception from this getter in that case.
    /// </summary>
    public static string Media_FfmpegMediaValidator_TryReadProbe_FfprobeReturnedInvalidJson_error { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_TryReadProbe_FfprobeReturnedInvalidJson_error", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_ArchiveWitnessCouldNot_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_ArchiveWitnessCouldNot_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_FfmpegCouldNotDecode_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_FfmpegCouldNotDecode_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_FfmpegCouldNotRun_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_FfmpegCouldNotRun_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_FfmpegDidNotRecognize_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_FfmpegDidNotRecognize_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_FfmpegRecognizedMediaStructure_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_FfmpegRecognizedMediaStructure_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_FfprobeCouldNotRun_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_FfprobeCouldNotRun_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_FfprobeReturnedAnUnreadable_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_FfprobeReturnedAnUnreadable_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_MediaValidation_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_MediaValidation_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_TheContainerHasNo_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_TheContainerHasNo_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_TheFileWasNot_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_TheFileWasNot_Text", resourceCulture); } }

    public static string Media_FfmpegMediaValidator_ValidateAsync_TheSelectedFfmpegTools_Text { get { return ResourceManager.GetString("Media_FfmpegMediaValidator_ValidateAsync_TheSelectedFfmpegTools_Text", resourceCulture); } }

    /// <summary>
    /// FfmpegProgressAccumulator entries go through the same shared manager and culture as the
    /// validator entries, so one Culture setting switches both groups together.
    /// </summary>
    public static string Media_FfmpegProgressAccumulator_FormatSnapshot_Finishing_Text { get { return ResourceManager.GetString("Media_FfmpegProgressAccumulator_FormatSnapshot_Finishing_Text", resourceCulture); } }

    public static string Media_FfmpegProgressAccumulator_FormatSnapshot_Fps_Text { get { return ResourceManager.GetString("Media_FfmpegProgressAccumulator_FormatSnapshot_Fps_Text", resourceCulture); } }

    public static string Media_FfmpegProgressAccumulator_FormatSnapshot_Frames_Text { get { return ResourceManager.GetString("Media_FfmpegProgressAccumulator_FormatSnapshot_Frames_Text", resourceCulture); } }

    public static string Media_FfmpegProgressAccumulator_FormatSnapshot_OfFrames_Text { get { return ResourceManager.GetString("Media_FfmpegProgressAccumulator_FormatSnapshot_OfFrames_Text", resourceCulture); } }

    /// <summary>
    /// FfmpegStderrCollector entries follow the same key-equals-name pattern; the key for the
    /// _latestValues property also ends in _latestValues, so the exact string must exist in the
    /// resource file for the lookup to succeed.
    /// </summary>
    public static string Media_FfmpegStderrCollector_Accept_Decoder_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Accept_Decoder_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Accept_DtsDts_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Accept_DtsDts_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Accept_Offset_latestValues { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Accept_Offset_latestValues", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Accept_TimestampNewOffsetOffset_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Accept_TimestampNewOffsetOffset_Text", resourceCulture); } }

    /// <summary>
    /// Digits inside a name, such as the 10 here, are only part of the key text; nothing in this
    /// getter reads them as a number or a limit.
    /// </summary>
    public static string Media_FfmpegStderrCollector_Finish_DiagnosticLogCondensed10_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_DiagnosticLogCondensed10_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_DifferentDecoderAddresses_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_DifferentDecoderAddresses_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_Last_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_Last_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_OversizedLineSampleS_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_OversizedLineSampleS_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_RawFfmpegHealthAssessment_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_RawFfmpegHealthAssessment_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_RepeatedDiagnosticAdditionalOccurrence_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_RepeatedDiagnosticAdditionalOccurrence_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_RepeatedDiagnosticAdditionalOccurrence_Text_Variant2 { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_RepeatedDiagnosticAdditionalOccurrence_Text_Variant2", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_RepeatSummariesOmitted_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_RepeatSummariesOmitted_Text", resourceCulture); } }

    /// <summary>
    /// The _summary suffix is likewise only part of the key; this getter returns whatever string is
    /// stored under that full name.
    /// </summary>
    public static string Media_FfmpegStderrCollector_Finish_SuppressedRepetitiveFfmpegSample_summary { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_SuppressedRepetitiveFfmpegSample_summary", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_TrackedDiagnosticFamiliesNot_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_TrackedDiagnosticFamiliesNot_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_UnattributedNativeFfmpegRepeat_summary { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_UnattributedNativeFfmpegRepeat_summary", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_Finish_UntrackedDiagnosticLineS_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_Finish_UntrackedDiagnosticLineS_Text", resourceCulture); } }

    public static string Media_FfmpegStderrCollector_FormatForAudit_OutsideTestScope_Text { get { return ResourceManager.GetString("Media_FfmpegStderrCollector_FormatForAudit_OutsideTestScope_Text", resourceCulture); } }

    /// <summary>
    /// FfmpegToolLocator entries resolve through the same fallback chain, so a culture without its
    /// own resources for these keys returns the neutral text.
    /// </summary>
    public static string Media_FfmpegToolLocator_Locate_PortableToolsDirectory_Text { get { return ResourceManager.GetString("Media_FfmpegToolLocator_Locate_PortableToolsDirectory_Text", resourceCulture); } }

    public static string Media_FfmpegToolLocator_Locate_SystemPath_Text { get { return ResourceManager.GetString("Media_FfmpegToolLocator_Locate_SystemPath_Text", resourceCulture); } }

    public static string Media_FfmpegToolLocator_Locate_UserConfiguredOverride_Text { get { return ResourceManager.GetString("Media_FfmpegToolLocator_Locate_UserConfiguredOverride_Text", resourceCulture); } }

    /// <summary>
    /// MediaProcessRunner entries are looked up the same way as all the others; they have no
    /// separate resource file or culture setting.
    /// </summary>
    public static string Media_MediaProcessRunner_AddToProcessJob_WindowsCouldNotContain_Text { get { return ResourceManager.GetString("Media_MediaProcessRunner_AddToProcessJob_WindowsCouldNotContain_Text", resourceCulture); } }

    public static string Media_MediaProcessRunner_RunAsync_CouldNotStart_Text { get { return ResourceManager.GetString("Media_MediaProcessRunner_RunAsync_CouldNotStart_Text", resourceCulture); } }

    public static string Media_MediaProcessRunner_SystemMediaProcessRunner_WindowsCouldNotCreate_Text { get { return ResourceManager.GetString("Media_MediaProcessRunner_SystemMediaProcessRunner_WindowsCouldNotCreate_Text", resourceCulture); } }

    public static string Media_MediaProcessRunner_SystemMediaProcessRunner_WindowsCouldNotMake_Text { get { return ResourceManager.GetString("Media_MediaProcessRunner_SystemMediaProcessRunner_WindowsCouldNotMake_Text", resourceCulture); } }

    /// <summary>
    /// Last string property; it follows the same lookup path and null-on-missing rule as every
    /// entry above it.
    /// </summary>
    public static string Media_MediaValidationContracts_Normalize_AMediaValidationSource_Text { get { return ResourceManager.GetString("Media_MediaValidationContracts_Normalize_AMediaValidationSource_Text", resourceCulture); } }

    /// <summary>
    /// Loads and caches the generated resource manager for Outcomes_Media.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        // Lazy getter: the first read builds the manager and stores it, and every later read
        // returns the stored instance, so all string properties share one manager and its internal
        // resource-set cache.
        get {
            // ReferenceEquals tests the field against null directly, so any equality operator
            // defined on the manager type cannot affect the check.
            if (object.ReferenceEquals(resourceMan, null)) {
                // The base name must match the embedded resource name exactly; a mismatch only
                // shows up at lookup time, when GetString throws MissingManifestResourceException.
                // The type's assembly is where the neutral resources are searched for, and
                // satellite assemblies are found relative to it.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ArchiveWitness.App.Text.Outcomes_Media", typeof(Outcomes_Media).Assembly);
                // There is no lock, so threads that read this at the same moment for the first
                // time may each build a manager; the last assignment remains in the field, and any
                // of them performs the same lookups.
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    /// <summary>
    /// Setting Culture changes the field that all properties of this class pass to GetString; the
    /// other resource classes keep their own culture fields and are not affected.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            // Assigning null restores the default, where each lookup uses the thread's
            // CurrentUICulture again.
            resourceCulture = value;
        }
    }
}
