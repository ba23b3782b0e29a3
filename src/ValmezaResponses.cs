using System.Collections.Generic;

namespace Valmeza
{
    /// <summary>
    /// Bodies of the service's JSON answers; field names are the JSON names.
    /// </summary>
    public class ValmezaLoginResponse
    {
        public string ticket;
        public string account_id;
        public string display_name;
    }

    public class ValmezaAuthResponse
    {
        public string ticket;
        public string account_id;
    }

    public class ValmezaCheckResponse
    {
        public bool is_logged_in;
        public string force_upgrade_url;
    }

    public class ValmezaPollResponse
    {
        public int event_horizon;
        public int conv_count;
        public List<object> messages;
        public string download_url;
    }
}

namespace ValmezaAccountConfig
{
    /// <summary>
    /// Account data the web app hands to FL_UI_Async.updateAccountData.
    /// </summary>
    public class AccountData
    {
        public string account_id;
        public string display_name;
        public string display_address;
        public string initial;
        public string color;
    }
}
