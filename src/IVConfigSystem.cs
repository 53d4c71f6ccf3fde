/*
 * Contract for typed configuration tables. Types are registered against paths, loaded
 * synchronously or asynchronously, then queried by long id or as arrays, checked for presence, and
 * cleared per type or all at once.
 */
using System;
using System.Threading.Tasks;

namespace VContainerFramework.Framework
{
    public interface IVConfigSystem
    {
        void RegisterConfig<T>(string path);

        void RegisterConfig(Type configType, string path);

        Task LoadConfigAsync<T>(string path);

        Task LoadConfigAsync(string path, Type configType);

        Task LoadAllConfigsAsync();

        void LoadConfig<T>(string path);

        void LoadConfig(string path, Type configType);

        void LoadAllConfigs();

        T GetConfigById<T>(long id);

        T[] GetAllConfigs<T>();

        bool ContainsConfig<T>(long id);

        void ClearAllConfigs();

        bool ClearConfig<T>();

        void PreloadAll<T>();

        bool IsConfigLoaded<T>();
    }
}
