/*
 * Keeps one signed-in account: its ticket, cookies and profile fields, persisted under a
 * per-account registry key, plus the JSON POST calls made to the service through CallJson. A
 * password login (doLogin) or a code exchange (doAuth) yields a ticket and an account id. setGuid
 * then merges the account with any already registered one of the same id, through the shared
 * ValmezaAPI. checkConnection runs startupCheck and derives an AppStatus from it. It then shows
 * the account, asks for login, or re-checks on a 10-second timer. The connected property raises
 * status events whenever it flips, and Logout tears down windows, polling, cookies and stored
 * config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Globalization;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

using Microsoft.Win32;
using CefSharp;
using SimpleJson;
using System.Timers;
using Cookie = System.Net.Cookie;

namespace Valmeza
{
  public class ValmezaAccount
  {
    /// <summary>
    /// Overall client state chosen by checkConnection and setOnline; reconnect only acts on
    /// LOGIN_NEEDED and CONNECTION_FAILED.
    /// </summary>
    public enum AppStatus
    {
      JUST_STARTED = 0,
      CONNECTION_FAILED = 1,
      UPGRADE_NEEDED = 2,
      LOGIN_NEEDED = 3,
      ONLINE = 4,
      JS_SET_OFFLINE = 5
    }

    /// <summary>
    /// Progress of a login attempt; set by startLogin, doLogin, cancelLogin and also by CallJson
    /// whenever the server answers with an error status.
    /// </summary>
    public enum LoginStatus
    {
      None = 0,
      Active,
      Successful,
      FailedLogin,
      FailedNetwork,
      Cancelled
    }
    /// <summary>
    /// resultCode is 1 when the request stream could not be opened, 2 when no response arrived at
    /// all, and otherwise the HTTP status code, including 200 on success.
    /// </summary>
    public delegate void OnCallJsonFailure( int resultCode, Exception ex );
    private ValmezaAPI api;
    private BrowserFrame frame;
    public ValmezaAccount.LoginStatus loginStatus;
    public string Guid
    {
      get
      {
        return guid;
      }
    }

    /// <summary>
    /// Starts as the constructor's id; "new-guid" and "legacy-guid" act as placeholders that
    /// StoreConfig refuses to persist.
    /// </summary>
    private string guid = "";
    public string oldGuid = "";

    /// <summary>
    /// Returns false when another registered account already has this id. In that case this object
    /// removes itself, and the existing account is saved and activated instead. Otherwise a changed
    /// id is recorded in oldGuid, the browser cache path is moved and the API config saved before
    /// the account is added.
    /// </summary>
    public bool setGuid(string _guid)
    {
      log(string.Format("setGuid ({0}), current={1}", _guid, guid));
      var existing = api.findAccountByGuid(_guid, this);
      if (existing != null)
      {
        log("account already exists, discarding");
        // The id is assigned even on the discard path, so the caller's later log lines and lookups
        // use the server's id.
        guid = _guid;
        api.removeAccount(this);
        existing.StoreConfig();
        api.activateAccount(existing, false);
        return false;
      }

      if (Guid != _guid)
      {
        oldGuid = guid;
        guid = _guid;
        if (frame != null)
          frame.setBrowserCachePath(this);
        api.StoreConfig();
      }
      // Runs even when the id did not change, so an account created as pending gets registered
      // here.
      api.addAccount(this);
      return true;
    }


    public ICookieManager cookieManager = null;
    public string DisplayName = "";
    public string Email = "";
    public string Color = "";
    public string Initials = "";
    protected CookieContainer cookieContainer = null;
    /// <summary>
    /// Kept so cancelPoll can abort an in-flight long poll from another thread.
    /// </summary>
    protected HttpWebRequest poll = null;
    /// <summary>
    /// Filled by CallJson's out parameter in doLogin, which lets cancelLogin abort the pending
    /// login request.
    /// </summary>
    protected HttpWebRequest login = null;
    /// <summary>
    /// Event position sent to the server as event_horizon and replaced by the value each successful
    /// poll returns.
    /// </summary>
    protected int lastevent = 0;
    public int unread_convs = 0;
    private List<BrowserWindow> secondaryWindowList = new List<BrowserWindow>();
    public bool logoutCalled = false;
    public bool first_poll = true;
    private bool suppressErrors { get; set; }
    private bool pollCancelled { get; set; }

    private string _ticket = "";

    /// <summary>
    /// Written by checkConnection and setOnline; reconnect branches on it.
    /// </summary>
    public ValmezaAccount.AppStatus appStatus = ValmezaAccount.AppStatus.JUST_STARTED;
    /// <summary>
    /// At most one live timer: each CONNECTION_FAILED pass replaces it after the previous one has
    /// been disabled.
    /// </summary>
    private System.Timers.Timer checkTimer = null;
    private bool manualReconnect = false;
    /// <summary>
    /// Time of the last shown connection error; starts at construction, so the first automatic
    /// error display waits 7 minutes unless the reconnect was manual.
    /// </summary>
    private DateTime displayedConnectionErrorMessage = DateTime.Now;
    public BrowserFrame Frame
    {
      get { return frame; }
      set { frame = value; }
    }

    public void addSecondaryWindow(BrowserWindow p)
    {
      secondaryWindowList.Add(p);
    }

    //
    // Constructor
    //
    public ValmezaAccount( ValmezaAPI _api, string _guid, string legacy_ticket = null, string legacy_cookies = null )
    {
      api = _api;
      guid = _guid;

      // Legacy migration path: ticket and serialized cookies are passed in directly; both must be
      // non-null, otherwise the registry config for the id is loaded.
      if( legacy_ticket != null && legacy_cookies != null )
      {
        Ticket = legacy_ticket;
        cookieContainer = new CookieContainer();
        cookieContainer = DeserializeCookies( legacy_cookies.ToStream(), new Uri(ValmezaAPI.APIURI) );
      }
      else
      {
        LoadConfig();
      }

      // Placeholder ids go to the API's pending list and are only added for real once setGuid
      // gives them a server id.
      if( guid != "new-guid" && guid != "legacy-guid")
      {
        api.addAccount( this );
      }
      else
      {
        api.addPendingAccount( this );
      }
    }


    ~ValmezaAccount()
    {
    }

    /// <summary>
    /// Runs workdelegate on a thread-pool thread with arg, then calls donedelegate when it
    /// finishes; the worker is not kept, so it cannot be cancelled.
    /// </summary>
    private void startBackgroundProcess( DoWorkEventHandler workdelegate, RunWorkerCompletedEventHandler donedelegate, object arg )
    {
      BackgroundWorker bw = new BackgroundWorker();
      bw.WorkerReportsProgress = true;
      bw.DoWork += workdelegate;
      bw.RunWorkerCompleted += donedelegate;
      bw.RunWorkerAsync( arg );
    }


    //
    // Login
    //
    public string Ticket
    {
      get
      {
        return _ticket;
      }

      set
      {
        _ticket = value;
      }
    }

    /// <summary>
    /// The typed email is kept only if the account has none yet. The login itself runs in the
    /// background, and done is invoked when it finishes, at which point loginStatus holds the
    /// outcome.
    /// </summary>
    public void startLogin( string email, string password, RunWorkerCompletedEventHandler done )
    {
      log( "startLogin" );
      if( string.IsNullOrWhiteSpace( Email ) )
        Email = email;
      api.updateUnreadConvs();
      startBackgroundProcess( (object o, DoWorkEventArgs args) =>
      {
        loginStatus = LoginStatus.Active;
        Ticket = doLogin( email, password );
        if( !string.IsNullOrEmpty( Ticket ) )
        {
          loginStatus = LoginStatus.Successful;
        }
        else
        {
          // Only an Active status is turned into FailedLogin, so FailedNetwork or Cancelled set
          // during doLogin survive.
          if( loginStatus == LoginStatus.Active )
          {
            loginStatus = LoginStatus.FailedLogin;
          }
        }
      }, done, null );
    }
    public void cancelLogin()
    {
      // Without a pending request nothing is aborted and the status is left untouched.
      if( login != null )
      {
        login.Abort();
        loginStatus = LoginStatus.Cancelled;
      }
    }

    /// <summary>
    /// Exchanges an OAuth-style authorization code for a ticket via /api/authenticate. Returns true
    /// on a 200 answer, including when setGuid finds a duplicate account, in which case this object
    /// is discarded and nothing further is stored. A non-200 answer returns false.
    /// </summary>
    public bool doAuth( string provider, string code, string code_verifier, string redirect_uri )
    {
      log( "ValmezaAccount.doAuth" );
      SimpleJson.JsonObject parms = new SimpleJson.JsonObject();
      parms.Add( "provider", provider );
      parms.Add( "code", code );
      parms.Add( "code_verifier", code_verifier );
      parms.Add( "redirect_uri", redirect_uri );

      // CallJson always reports its outcome through the callback when one is given, so this
      // starting value is overwritten before it is tested.
      bool success = true;
      HttpWebRequest wr;
      ValmezaAuthResponse r = CallJson<ValmezaAuthResponse>( "/api/authenticate", false, out wr, parms, (int resultCode, Exception ex) =>
      {
        switch( resultCode )
        {
          case 1:
            success = false;
            break;
          case 200:
            success = true;
            break;
          default:
            success = false;
            break;
        }
      } );

      if( success )
      {
        Ticket = r.ticket;
        // When the id belongs to an existing account, setGuid has already activated that one, so
        // the rest of this path is skipped.
        if( !setGuid( r.account_id ) )
          return true;
        DisplayName = "";
        StoreConfig();
        loginStatus = ValmezaAccount.LoginStatus.Successful;
        ValmezaAPI.instance.activateAccount( this, true );
        UIJs uiJs = new UIJs( Frame, this );
        uiJs.checkCookies( false );
        return true;
      }
      return false;
    }

    /// <summary>
    /// Aborts any earlier pending login first, then posts the credentials with remember_me. Returns
    /// the new ticket, or an empty string on any failure. Failure codes map as follows: 1 or 2 (no
    /// connection) becomes FailedNetwork, and 3 or any other non-200 becomes FailedLogin; each also
    /// clears connected.
    /// </summary>
    public string doLogin( string email, string password )
    {
      cancelLogin();

      log( "ValmezaAccount.doLogin" );
      SimpleJson.JsonObject parms = new SimpleJson.JsonObject();
      parms.Add( "email", email );
      parms.Add( "password", password );
      parms.Add( "remember_me", true );

      ValmezaLoginResponse r = CallJson<ValmezaLoginResponse>( "api/account/login", false, out login, parms, (int resultCode, Exception ex ) =>
      {
        switch( resultCode )
        {
          case 1: case 2:
            loginStatus = LoginStatus.FailedNetwork;
            connected = false;
            break;
          case 3:
            loginStatus = LoginStatus.FailedLogin;
            connected = false;
            break;
          case 200:
            // Success is handled in common stuff below, so just skip it here.
            break;
          default:
            loginStatus = LoginStatus.FailedLogin;
            connected = false;
            break;
        }
      } );

      if( r != null )
      {
        if( !string.IsNullOrEmpty( r.ticket ) )
        {
          Ticket = r.ticket;
          connected = true;

          // setGuid may already have discarded this object in favour of an existing account; the
          // lookup below repeats that check for the current id.
          setGuid( r.account_id );
          DisplayName = r.display_name;
          // Email is cleared once the server has supplied a display name, so getFullname then
          // shows only DisplayName.
          Email = "";
          loginStatus = LoginStatus.Successful;

          log( "login succeeded" );
          var existing = api.findAccountByGuid(guid, this);
          if (existing != null)
          {
            log("account already exists, discarding");
            api.removeAccount(this);
            existing.StoreConfig();
            api.activateAccount(existing, false);
            return Ticket;
          }
          api.addAccount(this);
          api.loginSuccessfulNotify(this, true);
          StoreConfig();
          return Ticket;
        }
        else
        {
          connected = false;
          loginStatus = LoginStatus.FailedLogin;
          log( "login failed (" + loginStatus + ")" );
          return "";
        }
      }
      return "";
    }

    /// <summary>
    /// Interactive login: brings an open login dialog to the front, or shows a new modal one.
    /// Cancelling removes the account and closes the application when no accounts remain. Success
    /// stores and shows the account unless another account already has the same id. UI work is
    /// posted to the main form's thread.
    /// </summary>
    void doLogin()
    {
      if( LoginForm.Instance != null )
      {
        LoginForm.Instance.BringToTop();
      }
      else
      {
        // The using block disposes the dialog when it closes; LoginForm.Instance is what makes a
        // second call reuse the open dialog.
        using( LoginForm.Instance = new LoginForm( this ) )
        {
          LoginForm.Instance.Visible = false;
          if( LoginForm.Instance.ShowDialog() != DialogResult.OK )
          {
            MainForm.Instance.BeginInvoke( new MethodInvoker( () =>
            {
              // Cancel. Remove account from list.
              api.removeAccount( this );
              if( api.accounts.Count == 0 )
                MainForm.Instance.CloseApplication( "doLogin()" );
            } ) );
            return;
          }

          if( loginStatus == ValmezaAccount.LoginStatus.Successful )
          {
            MainForm.Instance.BeginInvoke( new MethodInvoker( () =>
            {
              var existing = api.findAccountByGuid(guid, this);
              if (existing != null)
              {
                log("account already exists, discarding");
                api.removeAccount(this);
                existing.StoreConfig();
                api.activateAccount(existing, false);
                return;
              }

              StoreConfig();
              Show();
              ValmezaWindow.ShowValmezaWindow( this );
            } )
            );
          }
          else
          {
            // Just don't do anything...
          }
        }
      }
    }

    //
    // Logout
    //
    public void Logout( bool callServer = true )
    {
      // Logout runs once per account object; later calls return immediately.
      if( logoutCalled )
        return;

      logoutCalled = true;

      About.CloseAll();

      secondaryWindowList.ForEach( ( BrowserWindow p ) =>
      {
        p.Close();
      } );
      secondaryWindowList.Clear();

      // Polling is cancelled before the server logout so the aborted poll's failure does not
      // report errors.
      cancelPoll();
      if( callServer )
      {
        HttpWebRequest wr = null;
        // Sent with the ticket (sendTicket is true) before Ticket is cleared below.
        CallJson<object>( "api/account/logout", true, out wr, null, null );
      }
      connected = false;

      DeleteCookies();
      cookieContainer = new System.Net.CookieContainer();
      Ticket = "";
      DeleteConfig();
      // ShutDown(true) also removes the account from the API and passes the logout flag to the
      // frame.
      ShutDown( true );
    }

    /// <summary>
    /// Sets both flags so that the next change of connected is reported with error display
    /// disabled; a later connected=true clears only suppressErrors.
    /// </summary>
    public void cancelPoll()
    {
      log( "cancelPoll" );
      suppressErrors = true;
      pollCancelled = true;
      if( poll != null )
        poll.Abort();
    }

    //
    // Cookies
    //
    public List<Cookie> getCookiesFor( string uri )
    {
      List<Cookie> list = new List<Cookie>();

      foreach( Cookie c in cookieContainer.GetCookies( new Uri( uri ) ) )
      {
        list.Add( c );
      }
      return list;
    }

    public void AddCookie(Cookie c)
    {
      cookieContainer.Add(c);
    }

    public void DeleteCookies()
    {
      // Just reset the container and expire the old cookies.
      cookieContainer = new CookieContainer();

      CookieCollection collection = cookieContainer.GetCookies( new Uri( ValmezaAPI.BASEURI ) );
      foreach( Cookie c in collection )
      {
        c.Expires = DateTime.Now.Subtract( TimeSpan.FromDays( 1 ) );
      }
    }


    //
    // Polling
    //
    private void doProcessPollResponse( int conv_count, int messages_count, string download_url )
    {
      try
      {
        bool firstPoll = first_poll;
        first_poll = false;

        if( !string.IsNullOrEmpty( download_url ) )
        {
          if( !isWebUrl( download_url ) )
          {
            log( "doProcessPollResponse: download url: " + download_url + ", ignored, not an http(s) url" );
          }
          else if( !api.UpgradeDisabled )
          {
            log( "doProcessPollResponse: download url: " + download_url + ", starting upgrade" );
            MainForm.Instance.StartUpdate( download_url );
          }
          else
          {
            log( "doProcessPollResponse: download url: " + download_url + ", upgrade disabled by policy" );
          }
        }
      }
      catch( Exception ex )
      {
        if( ex is FileNotFoundException )
        {
          log( "doProcessPollResponse failed, ex: " + ( ex as FileNotFoundException ).FileName );
        }
        else
        {
          log( "doProcessPollResponse failed, ex: " + ex.Message );
        }
      }
    }


    /// <summary>
    /// Posts parms as JSON to ValmezaAPI.APIURI + apiCall, or to apiCall itself when it starts with
    /// "http", using the account's cookie container so server cookies persist. On a 200 answer, the
    /// body is deserialized into T and returned. Every other outcome returns default(T), and
    /// onFailure is called in every path with the code described on OnCallJsonFailure.
    /// </summary>
    public T CallJson<T>( string apiCall, bool sendTicket, out HttpWebRequest wr, SimpleJson.JsonObject parms, OnCallJsonFailure onFailure )
    {
      if( cookieContainer == null )
        cookieContainer = new System.Net.CookieContainer();

      string uri = ValmezaAPI.APIURI + apiCall;
      if( apiCall.StartsWith( "http" ) )
      {
        uri = apiCall;
      }
      wr = (HttpWebRequest)WebRequest.Create( uri );
      wr.CookieContainer = cookieContainer;
      wr.Method = "POST";
      wr.ProtocolVersion = new Version( 1, 1 );
      wr.ContentType = "application/json; charset=utf-8";
      wr.Accept = "text/html, application/json";
      wr.UserAgent = ValmezaAPI.USER_AGENT;
      wr.ServicePoint.Expect100Continue = false;

      log( "calling " + apiCall );
      Stream requestStream = null;
      try
      {
        requestStream = wr.GetRequestStream();
      }
      catch( Exception ex )
      {
        log( apiCall + ", exception: " + ex.Message );
        if( onFailure != null )
          onFailure( 1, ex );
        // Failure to open the request stream (for example, no network) is reported as code 1
        // without setting loginStatus.
        return default( T );
      }
      StreamWriter writer = new StreamWriter( requestStream );
      if( parms == null )
        parms = new SimpleJson.JsonObject();

      // The ticket is only attached when it is longer than 11 characters; the log then shows just
      // its first 10 characters.
      if( sendTicket && Ticket.Length > 11 )
      {
        parms.Add( "ticket", Ticket );
        log( "Using ticket: " + Ticket.Substring( 0, 10 ) + ".." );
      }

      writer.Write( SimpleJson.SimpleJson.SerializeObject( parms ) );
      writer.Close();

      HttpWebResponse wrs = null;
      try
      {
        wrs = (HttpWebResponse)wr.GetResponse();

      }
      catch( WebException ex )
      {
        // A WebException still carries the server's response for HTTP error statuses; a null
        // response means the request never got an answer, reported as code 2.
        wrs = (HttpWebResponse)ex.Response;

        if( wrs == null )
        {
          log( apiCall + " failed, exception(1): " + ex.Message );
          if( onFailure != null )
            onFailure( 2, ex );
          return default( T );
        }

        log( apiCall + " failed, exception(2): " + ex.Message );
        // Every HTTP error answer marks the login as failed, whatever the call was.
        loginStatus = ValmezaAccount.LoginStatus.FailedLogin;
        if( onFailure != null )
          onFailure( (int)wrs.StatusCode, ex );
        wrs.Close();
        return default( T );
      }

      // All statuses other than 200 (OK) are handled here.
      if( wrs.StatusCode == HttpStatusCode.OK )
      {
        Stream responseStream = wrs.GetResponseStream();
        StreamReader reader = new StreamReader( responseStream );
        string responseFromServer = reader.ReadToEnd();
        var r = (T)SimpleJson.SimpleJson.DeserializeObject( responseFromServer, typeof( T ) );

        reader.Close();

        // The success code 200 is also sent through the callback, which is why callers treat 200
        // as the success case.
        if( onFailure != null )
          onFailure( (int)wrs.StatusCode, null );
        wrs.Close(); // to be sure...

        return r;
      }
      else
      {
        if( onFailure != null )
          onFailure( (int)wrs.StatusCode, null );
        wrs.Close();

        return default( T );
      }
    }

    /// <summary>
    /// One listen request starting from lastevent; noWait asks the server to answer at once instead
    /// of holding the request. statusCode receives the callback's code. On success, lastevent
    /// advances to the returned event_horizon, so the next poll starts after the events just
    /// received. Example: event_horizon 57 in the reply makes the next request send 57.
    /// </summary>
    public bool doPollInternal( ref int conv_count, out int statusCode, bool noWait = false )
    {
      int sc = 0;
      // Make API call
      SimpleJson.JsonObject parms = new SimpleJson.JsonObject();
      if( noWait )
        parms.Add( "wait", false );
      parms.Add( "event_horizon", lastevent );

      ValmezaPollResponse r = CallJson<ValmezaPollResponse>( "api/account/listen", true, out poll, parms, (int resultCode, Exception ex) =>
      {
        sc = resultCode;
        switch( resultCode )
        {
          case 200:
            break;
          default:
            log( "listen/connect failed (" + resultCode.ToString() + "), Exception: " + ex?.Message );
            break;
        }
      } );

      statusCode = sc;

      if( r == null )
      {
        log( "listen/connect failed, response=null" );
        return false;
      }

      lastevent = r.event_horizon;
      conv_count = r.conv_count;
      doProcessPollResponse( r.conv_count, r.messages == null ? 0 : r.messages.Count, r.download_url );
      return true;
    }

    public void deliverNotification( string title, string message, string notificationId )
    {
      log( string.Format( "deliverNotification({0},{1},{2})", title, message, notificationId ) );
      // A tray notification is shown only when the account's window lacks focus or another account
      // is the active one. A null title is replaced by an empty string first.
      if( !hasFocus() || api.getActiveAccount().guid != guid )
      {
        if( string.IsNullOrEmpty( title ) )
          title = "";
        TrayNotifier.Display( this,TrayNotifier.NotifierType.FormattedNotification,
          title, "", message, notificationId, false );
      }
    }

    public void Ding()
    {
      if( api.playSounds )
        new AudioPlayer( AudioPlayer.Sounds.Ding );
    }

    /// <summary>
    /// Throws if the account has no frame yet.
    /// </summary>
    public bool hasFocus()
    {
      return frame.hasFocus();
    }

    public void setUnreadConvs( int conv_count )
    {
      // The tray menu is refreshed only when the count actually changes.
      if( unread_convs != conv_count )
      {
        unread_convs = conv_count;
        // Update tray menu
        api.updateUnreadConvs();
      }
    }

    //
    // Startup
    //

    public bool startupCheck( out bool isLoggedIn, out bool connectionFailed )
    {
      log( "startupCheck called" );
      isLoggedIn = false;
      connectionFailed = false;
      // only a forced upgrade fails the check; any other answer is told by isLoggedIn
      bool success = true;

      if( cookieContainer == null )
        cookieContainer = new System.Net.CookieContainer();

      Stream requestStream = null;
      HttpWebRequest wr = null;

      int retryAttempt = 0;
      bool retry = false;

      // A failed attempt sets retry and increments retryAttempt to 1, which ends the loop. A
      // successful attempt breaks out with retry false, so exactly one attempt is made.
      while( retryAttempt <= 0 )
      {
        if( retryAttempt > 0 )
          Thread.Sleep( 10000 ); // 10 seconds

        wr = (HttpWebRequest)WebRequest.Create( ValmezaAPI.APIURI + "api/client/check" );
        wr.CookieContainer = cookieContainer;
        wr.Method = "POST";
        wr.ProtocolVersion = new Version( 1, 1 );
        wr.ContentType = "application/json; charset=utf-8";
        wr.Accept = "text/html, application/json";
        wr.UserAgent = ValmezaAPI.USER_AGENT;
        wr.ServicePoint.Expect100Continue = false;

        requestStream = null;
        try
        {
          requestStream = wr.GetRequestStream();
          retry = false;
        }
        catch( Exception ex )
        {
          retryAttempt++;
          log( "retry #" + ( retryAttempt ) + ", startupCheck failed, exception: " + ex.Message );
          retry = true;
          continue;
        }
        break;
      }

      if( retry )
      {
        connectionFailed = true;
        connected = false;
        return true;
      }

      log( "api/client/check" );
      StreamWriter writer = new StreamWriter( requestStream );
      writer.Write( @"{" );
      // The ticket is inserted by plain string concatenation into a one-field JSON object.
      writer.Write( "\"ticket\":\"" + Ticket + "\"}" );
      writer.Close();

      HttpWebResponse wrs = null;
      try
      {
        wrs = (HttpWebResponse)wr.GetResponse();
      }
      catch( WebException ex )
      {
        wrs = (HttpWebResponse)ex.Response;
        if( wrs == null )
        {
          log( "startupCheck failed, exception: " + ex.Message );
          connectionFailed = true;
          connected = false;
          return true;
        }
      }

      if( wrs.StatusCode == HttpStatusCode.OK )
      {
        Stream responseStream = wrs.GetResponseStream();
        StreamReader reader = new StreamReader( responseStream );
        String responseFromServer = reader.ReadToEnd();
        ValmezaCheckResponse r = null;

        r = (ValmezaCheckResponse)SimpleJson.SimpleJson.DeserializeObject( responseFromServer, typeof( ValmezaCheckResponse ) );
        if( string.IsNullOrEmpty( r.force_upgrade_url ) )
        {
          log( "startupCheck: no update" );
          isLoggedIn = r.is_logged_in;
          connected = isLoggedIn;
          // The API is notified on every non-upgrade 200 answer, whether or not the ticket is
          // still logged in.
          api.loginSuccessfulNotify( this, false );
          success = true;
        }
        else
        {
          log( "startupCheck: " + r.force_upgrade_url );
          if( api.UpgradeDisabled )
          {
            MessageBox.Show( "The version of Valmeza You are using is outdated and needs to be updated!", "Valmeza" );
            MainForm.Instance.CloseApplication( "outdated version, but upgrade disabled" );
          }
          else
          {
            MessageBox.Show( "The version of Valmeza You are using is outdated and needs to be updated. Click OK to download the latest version!", "Valmeza" );
            // Only an absolute http or https URL is opened in the default handler; the application
            // is closed either way.
            if( isWebUrl( r.force_upgrade_url ) )
              Process.Start( new Uri( r.force_upgrade_url ).AbsoluteUri );
            else
              log( "startupCheck: upgrade url is not an http(s) url, not opened" );
            MainForm.Instance.CloseApplication( "forced " + r.force_upgrade_url );
          }
          success = false;
        }
      }
      // Also closes an error response taken from the WebException, whose status was not OK.
      wrs.Close();

      return success;
    }


    //
    // Cookies
    //
    public static void SerializeCookies( CookieCollection cookies, Uri address, Stream stream )
    {
      DataContractSerializer ser = new DataContractSerializer( typeof( List<Cookie> ) );
      List<System.Net.Cookie> cookieList = new List<Cookie>();
      System.Collections.IEnumerator cookieEnum =
        cookies.GetEnumerator();
      while( cookieEnum.MoveNext() )
      {
        Cookie currentCookie = cookieEnum.Current as Cookie;
        if( currentCookie == null )
          continue;
        cookieList.Add( currentCookie );
      }
      if( cookieList.Count > 1 )
      {
        ValmezaAPI.log( "Serialize: Warning, duplicate cookies!" );
      }
      ser.WriteObject( stream, cookieList );
    }

    /// <summary>
    /// Reverse of SerializeCookies. An empty stream or any deserialization failure gives an empty
    /// container. Only cookies whose Domain equals uri's host exactly are kept. Example: for host
    /// api.example.com, a cookie with Domain ".example.com" is dropped.
    /// </summary>
    public static CookieContainer DeserializeCookies( Stream stream, Uri uri )
    {
      CookieContainer container = new CookieContainer();
      if( stream.Length == 0 )
        return container;

      try
      {
        List<Cookie> cookieList = new List<Cookie>();
        // Deserialize the data and read it from the instance.
        DataContractSerializer ser =
          new DataContractSerializer( typeof( List<System.Net.Cookie> ) );

        cookieList = (List<Cookie>)ser.ReadObject( stream );
        CookieCollection cookies = new CookieCollection();
        foreach( Cookie c in cookieList )
        {
          if( c.Domain == uri.GetComponents( UriComponents.Host, UriFormat.SafeUnescaped ) )
            cookies.Add( c );
        }
        container.Add( uri, cookies );
      }
      catch( Exception )
      {
        container = new CookieContainer();
      }
      return container;
    }

    public event EventHandler<ConnectionStatusChangeArgs> OnConnectionStatusChange;

    /// <summary>
    /// Synchronized locks on this instance, so status changes are reported one at a time. The API
    /// is told synchronously, while the subscribers run later on the main form's UI thread.
    /// </summary>
    [MethodImpl( MethodImplOptions.Synchronized )]
    public void DoConnectionStatusChange( ConnectionStatusChangeArgs e )
    {
      api.DoAPIStatusChange( new APIStatusChangeArgs( this ) );
      // The handler list is copied before posting, so unsubscribing in between does not affect
      // this notification.
      EventHandler<ConnectionStatusChangeArgs> handler = OnConnectionStatusChange;

      if( handler != null )
        MainForm.Instance.BeginInvoke( new MethodInvoker( () =>
        {
          handler( this, e );
        } ) );
    }


    bool _connected = false;
    public bool retrying { get; set; }
    public bool connected
    {
      get
      {
        return _connected;
      }
      set
      {
        // The event fires only on an actual change. Its third argument asks for an error display
        // unless cancelPoll has suppressed errors or cancelled polling.
        if( _connected != value )
        {
          _connected = value;
          ValmezaAPI.log( "Connection status changed, retrying=" + retrying, 0, false );
          DoConnectionStatusChange( new ConnectionStatusChangeArgs( _connected, retrying, ( !suppressErrors && !pollCancelled ) ) );
        }
        // Any connected=true clears suppressErrors, even when the value did not change.
        if( value )
          suppressErrors = false;
      }
    }

    /// <summary>
    /// User-triggered retry: LOGIN_NEEDED opens the login dialog, and CONNECTION_FAILED stops the
    /// automatic timer and checks again as a manual reconnect. Other states do nothing more.
    /// </summary>
    public void reconnect()
    {
      log( "ValmezaAPI.reconnect()" );
      if( appStatus == AppStatus.LOGIN_NEEDED )
        doLogin();

      if( appStatus != AppStatus.CONNECTION_FAILED )
        return;

      if( checkTimer != null )
        checkTimer.Enabled = false;

      checkConnection( false, true, true );
    }

    /// <summary>
    /// Derives appStatus and acts on it. Without a ticket, the result is always LOGIN_NEEDED. With
    /// check false, isOnline stays false, so the result is LOGIN_NEEDED unless appStatus was
    /// already UPGRADE_NEEDED. Example: with a ticket, check true and no network, startupCheck
    /// reports connectionFailed. That gives CONNECTION_FAILED, a new 10-second timer, and
    /// onCheckTimer calling this method again.
    /// </summary>
    public void checkConnection( bool startMinimized, bool check, bool _manualReconnect = false )
    {
      log( string.Format( "ValmezaAPI.checkConnection({0},{1},{2})", startMinimized, check, _manualReconnect ) );
      MainForm.Instance.BeginInvoke( new MethodInvoker( () =>
      {
        TrayNotifier.CloseAll();
      } ) );

      manualReconnect = _manualReconnect;

      if( checkTimer != null )
        checkTimer.Enabled = false;

      bool isOnline = false;
      bool connectionFailed = false;

      if( string.IsNullOrEmpty( Ticket ) )
      {
        appStatus = AppStatus.LOGIN_NEEDED;
      }
      else
      {
        if( check )
        {
          if( !startupCheck( out isOnline, out connectionFailed ) )
          {
            appStatus = AppStatus.UPGRADE_NEEDED;
          }
        }

        // UPGRADE_NEEDED is kept even when a later call is made with check false, since it is
        // tested before the other outcomes.
        if( appStatus == AppStatus.UPGRADE_NEEDED )
        {
          // the upgrade closes the application; the stored account stays
        }
        else if( connectionFailed )
        {
          appStatus = AppStatus.CONNECTION_FAILED;
        }
        else if( !isOnline )
        {
          appStatus = AppStatus.LOGIN_NEEDED;
        }
        else
        {
          appStatus = AppStatus.ONLINE;
        }
      }

      MainForm.Instance.setTrayMenu();

      switch( appStatus )
      {
        case AppStatus.ONLINE:
          MainForm.Instance.BeginInvoke( new MethodInvoker( () =>
          {
            StoreConfig();
            Show();
          } ) );
          break;

        case AppStatus.LOGIN_NEEDED:
          MainForm.Instance.BeginInvoke( new MethodInvoker( () =>
          {
            // The stored config is dropped before asking for login, so a rejected ticket is not
            // reused at the next start.
            DeleteConfig();
            doLogin();
          } ) );
          break;

        case AppStatus.UPGRADE_NEEDED:
          break;

        case AppStatus.CONNECTION_FAILED:

          double diff = DateTime.Now.Subtract( displayedConnectionErrorMessage ).TotalSeconds;
          // Throttle: 7 * 60 = 420 seconds must pass since the last error display, unless the
          // reconnect was manual, which also resets the manual flag.
          if( manualReconnect || diff >= 7 * 60d ) // max once in 7 mins
          {
            displayedConnectionErrorMessage = DateTime.Now;
            manualReconnect = false;
          }

          // Each pass creates a fresh timer; the earlier one was disabled at the start of this
          // method.
          checkTimer = new System.Timers.Timer( 10000 );// 10 sec
          checkTimer.Elapsed += new ElapsedEventHandler( onCheckTimer );
          checkTimer.Enabled = true;

          break;
      }
    }

    /// <summary>
    /// Disabling the timer first makes each timer fire once; checkConnection then decides whether a
    /// new one is needed.
    /// </summary>
    void onCheckTimer( object sender, ElapsedEventArgs e )
    {
      checkTimer.Enabled = false;
      checkConnection( true, true );
    }


    #region Per-account configuration.
    /// <summary>
    /// Reads the account's key under HKCU\Software\Valmeza\Config\accounts\&lt;Guid&gt;. A missing
    /// key resets the ticket and cookies. On an exception, fields read before the failure keep
    /// their new values and the rest keep their old ones.
    /// </summary>
    public void LoadConfig()
    {
      try
      {
        var subkey = Registry.CurrentUser.OpenSubKey( "Software\\Valmeza\\Config\\accounts\\" + Guid, true );
        if( subkey == null )
        {
          Ticket = "";
          cookieContainer = new System.Net.CookieContainer();
          return;
        }

        // Deserialize the data and read it from the instance.

        var cookies = subkey.GetValue( "Cookies", "" ).ToString();
        cookieContainer = DeserializeCookies( cookies.ToStream(), new Uri( ValmezaAPI.APIURI ) );

        DisplayName = subkey.GetValue( "DisplayName", "" ).ToString();
        Email = subkey.GetValue( "Email", "" ).ToString();
        Color = subkey.GetValue( "Color", "" ).ToString();
        // Initials default to "??" when the value is absent.
        Initials = subkey.GetValue( "Initials", "??" ).ToString();

        Ticket = subkey.GetValue( "Ticket", "" ).ToString();
        subkey.Close();
      }
      catch( Exception ex )
      {
        ValmezaAPI.log( "ValmezaAccount.LoadConfig(): " + ex.Message );
      }
    }

    public void DeleteConfig()
    {
      try
      {
        var subkey = Registry.CurrentUser.OpenSubKey( "Software\\Valmeza\\Config\\accounts\\", true );
        if( subkey != null )
        {
          // The false argument means a missing subkey for this id is not treated as an error.
          subkey.DeleteSubKeyTree( Guid, false );
          subkey.Close();
        }
      }
      catch( Exception ex )
      {
        ValmezaAPI.log( "ValmezaAccount.DeleteConfig(): " + ex.Message );
      }
    }

    /// <summary>
    /// Saves cookies, profile fields and ticket under the account's registry key, skipping
    /// placeholder ids. An empty ticket removes the stored Ticket value, so LoadConfig then reads
    /// an empty string.
    /// </summary>
    public void StoreConfig()
    {
      if( Guid == "new-guid" || Guid == "legacy-guid" )
        return;

      var subkey = Registry.CurrentUser.CreateSubKey( "Software\\Valmeza\\Config\\accounts\\" + Guid );
      if( subkey == null )
      {
        log( "StoreConfig(): failed to create registry key!" );
        return;
      }

      using( MemoryStream memstream = new MemoryStream() )
      {
        Uri uri = new Uri( ValmezaAPI.APIURI );
        SerializeCookies( cookieContainer.GetCookies( uri ), uri, memstream );
        // SerializeCookies leaves the stream at its end; rewinding is needed before reading the
        // text back.
        memstream.Position = 0;
        using( StreamReader reader = new StreamReader( memstream ) )
        {
          subkey.SetValue( "Cookies", reader.ReadToEnd() );
        }
      }
      subkey.SetValue( "DisplayName", DisplayName );
      subkey.SetValue( "Email", Email );
      subkey.SetValue( "Color", Color );
      subkey.SetValue( "Initials", Initials );
      if( !string.IsNullOrEmpty( Ticket ) )
        subkey.SetValue( "Ticket", Ticket );
      else
        subkey.DeleteValue( "Ticket", false );
      subkey.Close();
    }

    #endregion

    /// <summary>
    /// Applies an online or offline state reported by the page script. Offline goes to
    /// JS_SET_OFFLINE rather than CONNECTION_FAILED or LOGIN_NEEDED, so reconnect takes no action
    /// on it.
    /// </summary>
    public void setOnline( bool is_online )
    {
      connected = is_online;
      if( is_online )
        appStatus = AppStatus.ONLINE;
      else
      {
        // We cannot ever go to these other states when user has manually logged off...
        appStatus = AppStatus.JS_SET_OFFLINE;
      }
      MainForm.Instance.setTrayMenu();
    }

    #region Window Management

    public void Show( bool interactive = false )
    {
      ValmezaAPI.instance.activateAccount( this, interactive );
    }

    public void ShutDown( bool logout = false )
    {
      // Removes the account from the API first. The frame reference is cleared after shutdown, so
      // a second call skips the frame.
      api.removeAccount( this );

      if( frame != null )
      {
        frame.ShutDown( logout );
        frame = null;
      }
    }

    public void BeforeRemove()
    {
    }

    /// <summary>
    /// Example: DisplayName "Ann" with Email "a@x" gives "Ann (a@x)". An empty DisplayName gives
    /// the email alone, which may itself be empty.
    /// </summary>
    public string getFullname()
    {
      string fullname = "";
      if( !string.IsNullOrWhiteSpace( DisplayName ) )
      {
        fullname = DisplayName;
        if( !string.IsNullOrWhiteSpace( Email ) )
          fullname += " (" + Email + ")";
      }
      else
      {
        fullname = Email;
      }
      return fullname;
    }

    public System.Drawing.Color getColor()
    {
      var c = getFontColor();
      // Background tint: the font color at alpha 25 of 255. Example: Color "#FF0000" gives red at
      // that low opacity.
      var r = System.Drawing.Color.FromArgb( 25, c );

      return r;
    }

    public System.Drawing.Color getFontColor()
    {
      // White is used when Color is blank or cannot be parsed as an HTML color.
      System.Drawing.Color c = System.Drawing.Color.White;
      if( !string.IsNullOrWhiteSpace( Color ) )
      {
        try
        {
          c = ColorTranslator.FromHtml( Color );
        }
        catch
        {
        }
      }
      return c;
    }

    public string getInitials()
    {
      if( api == null )
      {
        return "";
      }
      // Initials kept by the API for this id override the account's own Initials field.
      var s = api.getInitials( guid );
      if (!string.IsNullOrWhiteSpace(s))
        return s;
      return Initials;
    }

    public void setInitials( string v )
    {
      try
      {
        var ri = new StringInfo( v );
        string s;

        // Counts text elements rather than chars, so a character made of a surrogate pair counts
        // as one. Example: "ABC" is stored as "AB".
        if( ri.LengthInTextElements > 2 )
          s = ri.SubstringByTextElements( 0, 2 );
        else
          s = v;

        api.addInitials( guid, s );
      }
      catch(Exception x)
      {
        log("setInitials: " + x.Message);
      }
    }
    #endregion

    public void log( string st )
    {
      // Prefixes every line with the account id and a tab, so the shared log can be filtered per
      // account.
      ValmezaAPI.log( Guid + "\t" + st );
    }

    /// <summary>
    /// True only for absolute URLs with an http or https scheme. Example: a file: URL or a relative
    /// path returns false.
    /// </summary>
    private static bool isWebUrl( string url )
    {
      Uri u;
      return Uri.TryCreate( url, UriKind.Absolute, out u )
        && ( u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp );
    }

    public string getText()
    {
      return DisplayName;
    }
  }
}
