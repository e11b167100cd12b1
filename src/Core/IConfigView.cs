namespace RealAirglow.Core
{
    /// <summary>
    /// Zugriff auf die Werte eines geladenen Config-Knotens.
    /// <see cref="ConfigReader"/> arbeitet gegen dieses Interface; <see cref="TextConfigNode"/> implementiert es.
    /// </summary>
    public interface IConfigView
    {
        /// <summary>
        /// Returns null when the key is absent; ConfigReader relies on that to fall back to
        /// defaults.
        /// </summary>
        string GetValue(string key);
        System.Collections.Generic.IEnumerable<IConfigView> GetNodes(string name);
    }
}
