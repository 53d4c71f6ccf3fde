using System;
using UnityEngine;
using VContainer;
using VContainer.Unity;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    /// <summary>
    /// The start the engine calls: the root scope on the launch object that holds
    /// VSettingConfigRef. It registers the framework's services and sets them going from the
    /// settings; each frame it publishes the back key and runs the asset recycle pass.
    /// </summary>
    public class Launcher : LifetimeScope
    {
        private VSettingConfig _settings;
        private NetworkEndpoint _endpoint;
        private NetOuterProxy _network;
        private VAssetSystem _assetSystem;
        private IVEventSystem _eventSystem;

        protected override void Configure(IContainerBuilder builder)
        {
            _settings = GetComponent<VSettingConfigRef>().config;
            builder.Register<VAssetSystem>(Lifetime.Singleton).As<IVAssetSystem>().AsSelf();
            builder.Register<VConfigSystem>(Lifetime.Singleton).As<IVConfigSystem>();
            builder.Register<VLanguageService>(Lifetime.Singleton).As<IVLanguageService>();
            builder.Register<VEventSystem>(Lifetime.Singleton).As<IVEventSystem>();
            builder.Register<VUISystem>(Lifetime.Singleton).As<IVUISystem, IGlobalVUIOpener>().AsSelf().WithParameter<LifetimeScope>(this);
            builder.Register<VSceneSystem>(Lifetime.Singleton).As<ISceneSystem>().AsSelf();

            // The game takes the proxy from the container, hands in its IMessageDispatcher and
            // sends through the session it holds.
            if (NetworkEndpoint.TryCreate(_settings.serverHost, _settings.serverPort, _settings.serverProtocol, out _endpoint, out string error))
            {
                _network = new NetOuterProxy(_endpoint.Protocol == NetworkProtocol.TCP ? new TService() : (AService)new WebService());
                builder.RegisterInstance(_network);
            }
            else
            {
                Debug.LogError("[Launcher] network endpoint refused: " + error);
            }
        }

        private async void Start()
        {
            _eventSystem = Container.Resolve<IVEventSystem>();
            _assetSystem = Container.Resolve<VAssetSystem>();
            _assetSystem.Configure(_settings.editorPrefix, _settings.abBasePath, _settings.encryptOffset, _settings.webGL,
                _settings.cdnBaseUrl, _settings.streamingAbFolder, _settings.resourceLoadMode == ResourceLoadMode.eAssetbundle);
            try
            {
                await _assetSystem.InitializeAsync();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            if (Container == null)
            {
                return;
            }

            Container.Resolve<VUISystem>().Initialize();
            var sceneSystem = Container.Resolve<VSceneSystem>();
            sceneSystem.Initialize();
            sceneSystem.SetParentScope(this);
            Connect();
        }

        private void Connect()
        {
            var session = _network?.Create(_endpoint.Host, _endpoint.Port, _endpoint.UseSecureWebSocket, startChannel: false);
            session?.Channel.Events.AddListener(NetEventDef.Connect, args => Debug.Log((int)args[0] == 1
                ? "[Launcher] connected to " + _endpoint
                : "[Launcher] connect to " + _endpoint + " failed"));
            session?.Channel.Start();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _eventSystem?.Publish(VGameEvent.BackPressed);
            }

            _assetSystem?.ProcessRecycleBin();
        }

        protected override void OnDestroy()
        {
            _network?.Dispose();
            base.OnDestroy();
        }
    }
}
