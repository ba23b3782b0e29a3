/*
 * Event arguments for two events: one carries a connection change with its connected, retrying and
 * showErrors flags, and the other names the account whose API status changed, as passed to
 * ValmezaAPI.DoAPIStatusChange.
 */
using System;

namespace Valmeza
{
    public class ConnectionStatusChangeArgs : EventArgs
    {
        public bool connected;
        public bool retrying;
        public bool showErrors;

        public ConnectionStatusChangeArgs(bool connected, bool retrying, bool showErrors)
        {
            this.connected = connected;
            this.retrying = retrying;
            this.showErrors = showErrors;
        }
    }

    public class APIStatusChangeArgs : EventArgs
    {
        public ValmezaAccount account;

        public APIStatusChangeArgs(ValmezaAccount account)
        {
            this.account = account;
        }
    }
}
