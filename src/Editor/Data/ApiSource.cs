namespace WelteVia
{
    // Where a model is served from
    public enum ApiSource
    {
        Ollama,
        OpenAI,
        Gemini,
        WelteVia
    }
}
