namespace iCleaner.Services;

/// <summary>
/// Informações de build.
/// </summary>
public static class AppVersionService
{
    /// <summary>
    /// These constants are compiled into referencing assemblies, so those must be rebuilt to pick
    /// up a change. FullDisplay repeats Version and must be kept in step by hand.
    /// </summary>
    public const string Version = "1.1.5";
    public const string BuildDate = "2026.11.18";
    public const string BuildTime = "10:27:01";
    public const string FullDisplay = "Versão 1.1.5";

    // Textos exibidos no título da janela, no selo de versão e na tela Sobre.
    public const string VersionBadge = "v" + Version;
    public const string FullVersionDisplay = FullDisplay + " (Build " + BuildDate + " " + BuildTime + ")";
    public const string WindowTitle = "iCleaner PRO " + VersionBadge;
}
