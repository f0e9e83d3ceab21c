/*
 * Groups a session's security state: the local authoritative engine, a string-keyed cache of other
 * engines, and trap users. The default constructor gives the local engine a fixed ASCII id.
 */
namespace QuateTec
{
    using System;
    using System.Text;

    [Serializable]
    public class SessionSecurity
    {
        public AuthoritativeEngine AuthoritativeEngine;
        public SafeDictionary<string, Engine> EngineCache = new SafeDictionary<string, Engine>();
        public TrapUserList TrapUsers = new TrapUserList();

        public SessionSecurity()
        {
            this.AuthoritativeEngine = new AuthoritativeEngine(Encoding.ASCII.GetBytes("Briderix.PowerSNMP"));
        }

        public SessionSecurity(byte[] id)
        {
            this.AuthoritativeEngine = new AuthoritativeEngine(id);
        }
    }
}
