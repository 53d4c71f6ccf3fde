/*
 * Project settings asset, created from the Unity asset menu, that holds resource loading,
 * hot-update, network and build options as serialized fields with their defaults.
 */
using UnityEngine;

namespace VContainerFramework.Framework
{
    [CreateAssetMenu(menuName = "VContainerFramework/VSettingConfig")]
    public class VSettingConfig : ScriptableObject
    {
        [Tooltip("AB加密偏移")] public ulong encryptOffset;
        [Tooltip("WebGL模式")] public bool webGL;
        [Header("Launcher Build")] public bool isSDK;
        public bool isDropRecv;
        public bool isDropSend;
        [Tooltip("资源加载模式")] public ResourceLoadMode resourceLoadMode = ResourceLoadMode.eAssetbundle;
        [Tooltip("编辑器下资源路径前缀")] public string editorPrefix = "Assets/GameRes/";
        [Tooltip("AB包基础路径")] public string abBasePath = "";
        [Tooltip("远程 StreamingAssets 根地址，例如 http://203.0.113.10:62241/StreamingAssets/。不包含资源子目录；留空使用运行平台的 StreamingAssets 地址。")] public string cdnBaseUrl = "";
        [Tooltip("Shader AB相对路径")] public string shaderAbPath = "AllShaders";
        [Tooltip("相对于资源根地址的目录，例如 StreamingResources/。不要再填写 StreamingAssets/；清单和资源包均从此目录加载。")] public string streamingAbFolder = "StreamingResources/";
        [Tooltip("代码更新模式")] public VCodeType codeType = VCodeType.injectFix;
        [Tooltip("运行时按顺序加载的热更新程序集")] public string[] hotUpdateAssemblyNames = {
            "VContainerFramework.BattleLogic", "VContainerFramework.Unity"
        };
        [Tooltip("持久化目录相对路径")] public string persistentRelativePath = "PC/";
        [Header("Network")]
        [Tooltip("游戏服务器主机。可填写域名、IP，或 ws:// / wss:// 地址。")] public string serverHost = "127.0.0.1";
        /// <summary>
        /// NetworkEndpoint.TryCreate accepts only 1 to 65535 here.
        /// </summary>
        [Tooltip("游戏服务器端口")] public int serverPort = 15963;
        [Tooltip("游戏服务器传输协议")] public NetworkProtocol serverProtocol = NetworkProtocol.WEB;
        public string releaseDate = "";
    }
}
