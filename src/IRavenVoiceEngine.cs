/*
 * Declares a voice engine with a language, Start and Stop, a Running flag, and per-id Say and Drop
 * calls.
 */
namespace WeldaVex
{
    public interface IRavenVoiceEngine
    {
        string Language { get; }
        bool Start(int threads);
        bool Running { get; }
        bool Say(int id, string kind, int voice, int seed, string text);
        void Drop(int id);
        void Stop();
    }
}
