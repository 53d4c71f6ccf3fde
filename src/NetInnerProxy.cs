/*
 * Extends NetworkProxy with a second map from remote IPEndPoint to Session, so Get(IPEndPoint)
 * returns the live session for an address or creates, registers and starts one. The address map
 * has its own lock, addressGate. Get calls Create while holding addressGate, so the inherited
 * sessionGate is taken inside addressGate and never the other way round. A disposed session calls
 * back into Remove(ipPort, session), which clears each map only where it still points at that same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace VContainerFramework.Framework
{
    public class NetInnerProxy : NetworkProxy
    {
        private readonly object addressGate = new object();
        /// <summary>
        /// Entries are dropped by Remove when their session is disposed, or replaced by Get when
        /// found disposed.
        /// </summary>
        public readonly Dictionary<IPEndPoint, Session> adressSessions = new Dictionary<IPEndPoint, Session>();

        public NetInnerProxy(AService service) : base(service)
        {
        }

        public override void Remove(string ipPort)
        {
            // An unknown ipPort is a no-op. Otherwise the current session is looked up so the
            // address entry can be matched by identity.
            Session session = Get(ipPort);
            if (session == null)
            {
                return;
            }

            Remove(ipPort, session);
        }

        internal override void Remove(string ipPort, Session expectedSession)
        {
            lock (addressGate)
            {
                IPEndPoint remoteAddress = expectedSession?.RemoteAddress;
                // Removes only when the mapped session is this exact instance, so disposing a
                // stale session never evicts a newer one for the same address.
                if (remoteAddress != null &&
                    adressSessions.TryGetValue(remoteAddress, out Session current) &&
                    ReferenceEquals(current, expectedSession))
                {
                    adressSessions.Remove(remoteAddress);
                }
            }

            base.Remove(ipPort, expectedSession);
        }

        protected override void DisposeCore()
        {
            base.DisposeCore();
            lock (addressGate)
            {
                adressSessions.Clear();
            }
        }

        public Session Get(IPEndPoint ipEndPoint)
        {
            Session session;
            lock (addressGate)
            {
                // A cached but disposed session falls through and is replaced below.
                if (adressSessions.TryGetValue(ipEndPoint, out session) && !session.IsDisposed)
                {
                    return session;
                }

                adressSessions.Remove(ipEndPoint);
                // Created with its channel not started, so the start runs after addressGate is
                // released.
                session = Create(ipEndPoint, false);
                if (session == null)
                {
                    return null;
                }

                adressSessions.Add(ipEndPoint, session);
            }

            try
            {
                session.Channel.Start();
            }
            catch (Exception e)
            {
                // Disposing calls back into Remove(ipPort, session), which drops the entry just
                // added, so the next Get tries again.
                session.Dispose();
                NetworkLog.Error(e.ToString());
                return null;
            }

            // Start may already have ended the session or its channel; such a session is dropped
            // and null returned.
            if (session.IsDisposed || session.Channel.IsDisposed)
            {
                session.Dispose();
                return null;
            }

            return session;
        }
    }
}
