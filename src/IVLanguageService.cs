/*
 * Localisation contract: text is initialised from string content or binary bytes, in plain or
 * package form, then formatted by key with arguments.
 */
namespace VContainerFramework.Framework
{
    public interface IVLanguageService
    {
        void Init(string content);

        void InitPackage(string content);

        void InitFromBinary(byte[] bytes);

        void InitPackageFromBinary(byte[] bytes);

        string Get(string key, params object[] args);

        string GetLang(string key, params object[] args);

        bool ContainsKey(string key);

        void Clear();
    }
}
