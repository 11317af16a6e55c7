// SKELETON (issue 3 replaces this file)
namespace PishuVsluh.Interop;
public struct SherpaOnnxOfflineRecognizerConfig
{
    public FeatConfigT FeatConfig; public ModelConfigT ModelConfig; public LmConfigT LmConfig;
    public nint DecodingMethod; public int MaxActivePaths; public nint HotwordsFile; public float HotwordsScore; public nint RuleFsts; public nint RuleFars; public float BlankPenalty;
    public struct FeatConfigT { public int SampleRate, FeatureDim; }
    public struct TransducerT { public nint Encoder, Decoder, Joiner; }
    public struct ModelConfigT { public TransducerT Transducer; public nint Tokens; public int NumThreads, Debug; public nint Provider; }
    public struct LmConfigT { public nint Model; public float Scale; }
}
