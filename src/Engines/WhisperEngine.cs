using Whisper.net;

namespace PishuVsluh.Engines;
