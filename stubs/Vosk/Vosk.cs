// STAND-IN for the Vosk speech-recognition library, which no package registry here serves.
// It has only the members that Services/VoiceCommandService.cs calls. It recognises nothing:
// a model folder must exist, audio is accepted and counted, and every result is empty JSON,
// so the voice commands load and run but never fire. The real Vosk package replaces this folder.
using System;
using System.IO;

namespace Vosk
{
    public static class Vosk
    {
        public static int LogLevel { get; private set; }

        public static void SetLogLevel(int level) => LogLevel = level;
    }

    /// <summary>A model is a folder on disk; a missing folder fails as the real library does.</summary>
    public sealed class Model : IDisposable
    {
        public string Path { get; }

        public Model(string modelPath)
        {
            if (!Directory.Exists(modelPath))
                throw new IOException($"Failed to create a model: {modelPath}");
            Path = modelPath;
        }

        public void Dispose() { }
    }

    public sealed class VoskRecognizer : IDisposable
    {
        private readonly Model _model;
        private readonly float _sampleRate;
        private long _bytes;

        public VoskRecognizer(Model model, float sampleRate)
        {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            _sampleRate = sampleRate;
        }

        /// <summary>Takes 16-bit mono audio; true once a second of audio ends an utterance.</summary>
        public bool AcceptWaveform(byte[] data, int length)
        {
            _bytes += Math.Min(length, data.Length);
            if (_bytes < _sampleRate * 2) return false;
            _bytes = 0;
            return true;
        }

        public string Result() => "{\"text\" : \"\"}";

        public string PartialResult() => "{\"partial\" : \"\"}";

        public void Dispose() { }
    }
}
