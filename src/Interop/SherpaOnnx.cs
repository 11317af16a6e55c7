/*
 * Mirrors the native offline recognizer configuration as blittable sequential structs, so it can
 * cross to the C API without field conversion. Nested structs are embedded inline, as in C, so
 * each outer offset includes the full size of the structs before it. C pointers are pointer-sized
 * nint fields and C ints stay int, so every field keeps its native width. As a result the offsets
 * differ between 32-bit and 64-bit processes, just as the native header's do.
 */
using System.Runtime.InteropServices;

namespace PishuVsluh.Interop;

/// <summary>
/// SherpaOnnxOfflineRecognizerConfig of sherpa-onnx 1.13.4's c-api.h, field for field: the native side reads
/// it by offset, so order and sizes must match the pinned library exactly. Model families that SherpaEngine
/// never sets are flattened into plain fields (their natural alignment gives the same offsets).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SherpaOnnxOfflineRecognizerConfig
{
    /// <summary>
    /// Sequential layout puts FeatConfig first, so its two ints fill the first eight bytes.
    /// </summary>
    public FeatConfigT FeatConfig;
    public ModelConfigT ModelConfig;
    public LmConfigT LmConfig;
    public nint DecodingMethod;
    public int MaxActivePaths;
    public nint HotwordsFile;
    public float HotwordsScore;
    /// <summary>
    /// Several fields in one declaration are laid out in the order written, the same as separate
    /// declarations.
    /// </summary>
    public nint RuleFsts, RuleFars;
    public float BlankPenalty;
    public nint HrDictDir, HrLexicon, HrRuleFsts;

    [StructLayout(LayoutKind.Sequential)]
    public struct FeatConfigT { public int SampleRate, FeatureDim; }

    [StructLayout(LayoutKind.Sequential)]
    public struct TransducerT { public nint Encoder, Decoder, Joiner; }

    [StructLayout(LayoutKind.Sequential)]
    public struct LmConfigT { public nint Model; public float Scale; }

    [StructLayout(LayoutKind.Sequential)]
    public struct ModelConfigT
    {
        public TransducerT Transducer;
        public nint ParaformerModel, NemoCtcModel;
        public nint WhisperEncoder, WhisperDecoder, WhisperLanguage, WhisperTask;
        /// <summary>
        /// These flags are C ints of four bytes each; declaring them as C# bool would make the
        /// struct non-blittable.
        /// </summary>
        public int WhisperTailPaddings, WhisperEnableTokenTimestamps, WhisperEnableSegmentTimestamps;
        public nint TdnnModel;
        public nint Tokens;
        public int NumThreads, Debug;
        public nint Provider, ModelType, ModelingUnit, BpeVocab, TeleSpeechCtc;
        public nint SenseVoiceModel, SenseVoiceLanguage;
        public int SenseVoiceUseItn;
        public nint MoonshinePreprocessor, MoonshineEncoder, MoonshineUncachedDecoder, MoonshineCachedDecoder, MoonshineMergedDecoder;
        public nint FireRedAsrEncoder, FireRedAsrDecoder;
        public nint DolphinModel, ZipformerCtcModel;
        public nint CanaryEncoder, CanaryDecoder, CanarySrcLang, CanaryTgtLang;
        public int CanaryUsePnc;
        public nint WenetCtcModel, OmnilingualModel, MedAsrModel;
        public nint FunAsrNanoEncoderAdaptor, FunAsrNanoLlm, FunAsrNanoEmbedding, FunAsrNanoTokenizer, FunAsrNanoSystemPrompt, FunAsrNanoUserPrompt;
        public int FunAsrNanoMaxNewTokens;
        /// <summary>
        /// On 64-bit, an nint that follows an odd count of four-byte fields gets four bytes of
        /// padding, and the C compiler pads in the same place.
        /// </summary>
        public float FunAsrNanoTemperature, FunAsrNanoTopP;
        public int FunAsrNanoSeed;
        public nint FunAsrNanoLanguage;
        public int FunAsrNanoItn;
        public nint FunAsrNanoHotwords;
        public nint FireRedAsrCtcModel;
        public nint Qwen3AsrConvFrontend, Qwen3AsrEncoder, Qwen3AsrDecoder, Qwen3AsrTokenizer;
        public int Qwen3AsrMaxTotalLen, Qwen3AsrMaxNewTokens;
        public float Qwen3AsrTemperature, Qwen3AsrTopP;
        public int Qwen3AsrSeed;
        public nint Qwen3AsrHotwords;
        public nint CohereTranscribeEncoder, CohereTranscribeDecoder, CohereTranscribeLanguage;
        public int CohereTranscribeUsePunct, CohereTranscribeUseItn;
    }
}
