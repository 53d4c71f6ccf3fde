/*
 * Base for proxies that own a transport service and keep each Session in a map keyed by IpPort
 * text, guarded by sessionGate. Create builds a channel through the service, wraps it in a
 * Session, registers it and optionally starts it. On any failure it logs and returns null.
 * Sessions unregister themselves on disposal through Remove(ipPort, session). Disposing the proxy
 * disposes every session and then the service. MessageDispatcher receives the packets that Session
 * dispatches.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace VContainerFramework.Framework
{
    public abstract class NetworkProxy : NetBase
    {
        private readonly object sessionGate = new object();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private AService Service;
        public IMessageDispatcher MessageDispatcher { get; set; }

        protected NetworkProxy(AService service)
        {
            Service = service;
        }

        public virtual Session Create(IPEndPoint ipEndPoint)
        {
            return Create(ipEndPoint, true);
        }

        public virtual Session Create(IPEndPoint ipEndPoint, bool startChannel)
        {
            return CreateCore(() => Service.ConnectChannel(ipEndPoint), startChannel);
        }

        public virtual Session Create(string host, int port, bool useSecureWebSocket, bool startChannel = true)
        {
            return CreateCore(() => Service.ConnectChannel(host, port, useSecureWebSocket), startChannel);
        }

        private Session CreateCore(Func<AChannel> channelFactory, bool startChannel)
        {
            AChannel channel = null;
            Session session = null;
            try
            {
                lock (sessionGate)
                {
                    // Checked under the same lock that registration uses.
                    if (IsDisposed)
                    {
                        throw new ObjectDisposedException(nameof(NetworkProxy));
                    }

                    channel = channelFactory();
                    session = CreateSession(this, channel);
                    // Dictionary.Add throws on a duplicate IpPort, and the catch then disposes the
                    // new session and returns null. That session's Remove leaves the existing
                    // entry alone because it is not the same instance.
                    sessions.Add(session.IpPort, session);
                }

                // Starting outside the lock keeps other proxy calls from waiting on a channel
                // start.
                if (startChannel)
                {
                    channel.Start();
                }

                // Start or a racing Dispose may already have ended things, so callers get null
                // rather than a dead session.
                if (IsDisposed || session.IsDisposed || channel.IsDisposed)
                {
                    session.Dispose();
                    return null;
                }

                return session;
            }
            catch (Exception e)
            {
                // Disposing the session also disposes its channel. Only a channel that never got a
                // session is disposed on its own.
                if (session != null)
                {
                    session.Dispose();
                }
                else
                {
                    channel?.Dispose();
                }

                NetworkLog.Error(e.ToString());
                return null;
            }
        }

        private static Session CreateSession(NetworkProxy net, AChannel c)
        {
            // The session takes the channel's IpPort, the same key used to register it in
            // sessions.
            Session session = new Session() { IpPort = c.IpPort };
            session.Awake(net, c);
            // A Close or ReadWrite event ends the channel, and with it the session.
            c.SetTerminalHandler(session.Dispose);
            return session;
        }

        public virtual void Remove(string ipPort)
        {
            lock (sessionGate)
            {
                sessions.Remove(ipPort);
            }
        }

        internal virtual void Remove(string ipPort, Session expectedSession)
        {
            lock (sessionGate)
            {
                // The identity check stops a disposed session from removing a newer one registered
                // under the same IpPort.
                if (sessions.TryGetValue(ipPort, out Session current) && ReferenceEquals(current, expectedSession))
                {
                    sessions.Remove(ipPort);
                }
            }
        }

        public Session Get(string ipPort)
        {
            lock (sessionGate)
            {
                sessions.TryGetValue(ipPort, out Session session);
                return session;
            }
        }

        protected override void DisposeCore()
        {
            List<Session> sessionsToDispose;
            lock (sessionGate)
            {
                // The map is copied and cleared under the lock, then each session is disposed
                // outside it. Each disposal's call to Remove then finds nothing to change while
                // the loop runs.
                sessionsToDispose = new List<Session>(sessions.Values);
                sessions.Clear();
            }

            foreach (Session session in sessionsToDispose)
            {
                session.Dispose();
            }

            // The service is disposed only after every session has been disposed.
            Service?.Dispose();
            base.DisposeCore();
        }
    }
}
