/*
 * Carries a session Guid in the remoting CallContext under Constants.SessionContextKeyName, so
 * code later in the same logical call can fetch it without receiving it as an argument.
 */
using System;
using System.Runtime.Remoting.Messaging;

namespace PELDEBEX.Library.ChannelLibrary
{
    [Serializable]
    public class SessionContext
    {
        private Guid m_sessionId;

        public SessionContext(Guid sessionId)
        {
            m_sessionId = sessionId;
        }

        public Guid SessionId
        {
            get { return m_sessionId; }
            set { m_sessionId = value; }
        }

        public static SessionContext GetSessionContext()
        {
            // Returns null when nothing has been stored under the key.
            return (SessionContext)CallContext.GetData(Constants.SessionContextKeyName);
        }

        public static void SetSessionContext(SessionContext context)
        {
            CallContext.SetData(Constants.SessionContextKeyName, context);
        }
    }
}
