/*
 * Connects JavaScript running in an embedded CefSharp page to the desktop client for one account.
 * Each public method is called from the page, parses any JSON argument with SimpleJson, and
 * forwards the work to the account, its BrowserFrame, the main form or the shared ValmezaAPI
 * instance. Most entry points catch and log exceptions so errors do not reach the page. UI work is
 * moved to the form's thread with Invoke or BeginInvoke. After login, checkCookies copies the
 * browser's BASEURI cookies into the account through the Visit callback, using a ManualResetEvent
 * to wait for it.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using CefSharp;
using ValmezaAccountConfig;
using SimpleJson;


namespace Valmeza
{
  /// <summary>
  /// Implements ICookieVisitor so this object can be passed to VisitUrlCookies, which then calls
  /// Visit once per cookie.
  /// </summary>
  public class UIJs : CefSharp.ICookieVisitor, IDisposable
  {
    /// <summary>
    /// Number of automatic reloads returnCheck performs for consecutive failed checks before asking
    /// the user to reload manually.
    /// </summary>
    const int MAX_RELOAD_COUNT = 3;

    public void Dispose() {}
    ValmezaAccount account = null;
    BrowserFrame frame = null;
    /// <summary>
    /// Counts consecutive failed checks in returnCheck and is reset to zero by a successful check.
    /// </summary>
    public int reloadCount = 0;
    public UIJs(BrowserFrame frame, ValmezaAccount account)
    {
      ValmezaAPI.log("FLUI created");
      this.frame = frame;
      this.account = account;
    }
    /// <summary>
    /// Reset by checkCookies before a visit, set by Visit when a matching cookie is seen;
    /// checkCookies waits on it for up to five seconds.
    /// </summary>
    private ManualResetEvent waiter = new ManualResetEvent(false);
    /// <summary>
    /// Stored by checkCookies before visiting and copied into deleteCookie for every visited
    /// cookie.
    /// </summary>
    private bool removeCookies = false;

    public string getVersion()
    {
      try
      {
        // Doubled braces are String.Format escapes for literal braces, so the result is a JSON
        // object with version, app, os and api_version strings.
        return String.Format("{{\"version\":\"{0}\",\"app\":\"{1}\",\"os\":\"{2}\", \"api_version\":\"{3}\"}}",
          ValmezaAPI.VERSION, "ValmezaWin", ValmezaAPI.OSVERSION, ValmezaAPI.APIVERSION);
      } catch(Exception e)
      {
        ValmezaAPI.log("FLUI.getVersion(): " + e.Message);
        return "";
      }
    }    

    public void downloadFiles(string filesJson)
    {
      try
      {
        // The parsed value stays dynamic and is passed unchanged to DownloadFiles along with the
        // frame's download bar.
        dynamic files = SimpleJson.SimpleJson.DeserializeObject(filesJson);
        DownloadFile.DownloadFiles(account, files, frame.downloadBar);
        account.log("downloadFiles");
      } catch(Exception e)
      {
        ValmezaAPI.log("FLUI.downloadFiles(): " + e.Message);
      }
    }

    public void openFile(string fileName)
    {
      try
      {
        dynamic file = SimpleJson.SimpleJson.DeserializeObject(fileName);
        // The argument is a JSON object; its file_url, file_sha256 and file_name members are
        // passed to StartDownload, with true as the last argument.
        DownloadFile.StartDownload(account, frame.downloadBar, file["file_url"], file["file_sha256"], file["file_name"], true);
        account.log("openFile");
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.openFile(): " + e.Message);
      }
    }

    public bool canOpenFile(string fileName)
    {
      try
      {
        // When openSafeFiles is off, this returns false without parsing the argument.
        if (!ValmezaAPI.instance.openSafeFiles) {
          return false;
        }

        dynamic file = SimpleJson.SimpleJson.DeserializeObject(fileName);
        account.log("canOpenFile");
        // ShellInfo.canOpen decides from the file name and type; any parse or lookup exception
        // yields false.
        return ShellInfo.canOpen(file["file_name"], file["file_type"]);
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.canOpenFile(): " + e.Message);
        return false;
      }
    }

    public void setClipboard(string d, string format, string formatData)
    {
      try
      {
        // BeginInvoke queues the clipboard write on the main form's thread and returns
        // immediately, so exceptions inside the lambda are not caught by this try.
        MainForm.Instance.BeginInvoke(new Action(() => {
          DataObject dataObject = new DataObject();
          dataObject.SetData(DataFormats.UnicodeText, d);
          if (!String.IsNullOrEmpty(format))
          {
            // An optional second format is stored in the same DataObject as the Unicode text, so a
            // paste target can choose either one.
            dataObject.SetData(format, formatData);
          }
          Clipboard.SetDataObject(dataObject);
        }));
      } catch(Exception e)
      {
        ValmezaAPI.log("FLUI.setClipboard(): " + e.Message);
      }
    }

    private delegate String StringInvoker();

    public string getClipboard(String format)
    {
      String ret;
      try
      {
        // Invoke blocks until the delegate has run on the UI thread, which lets the clipboard
        // value be returned directly.
        ret = (String)MainForm.Instance.Invoke((StringInvoker)delegate {
          // With a format name, returns that format's data as a string, otherwise plain text; if
          // the clipboard lacks it, the result is an empty string, not null.
          if (!String.IsNullOrEmpty(format))
          {
            if (Clipboard.ContainsData(format))
              return Clipboard.GetData(format).ToString();
            else return "";
          } else
          {
            if (Clipboard.ContainsText())
              return Clipboard.GetText();
            else return "";
          }
        });
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.getClipboard(): " + e.Message);
        ret = "";
      }
      return ret;
    } 

    public void onLoadCompleted()
    {
      try
      {
        account.log("FL_UI.onLoadCompleted()");
        frame.onLoadCompleted();
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.onLoadCompleted(): " + e.Message);
      }
    }

    public void onLogout()
    {
      try
      {
        account.log("onLogout");
        account.Logout(false);
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.onLogout(): " + e.Message);
      }
    }

    public void onUpgrade(string upgrade_url)
    {
      try {
        // A null or empty URL is ignored; otherwise UpgradeDisabled decides whether the update
        // starts or is only logged.
        if (!String.IsNullOrEmpty(upgrade_url))
        {
          if (!ValmezaAPI.instance.UpgradeDisabled) {
            account.log("onUpgrade: download url: " + upgrade_url + ", starting upgrade");
            MainForm.Instance.StartUpdate(upgrade_url);
          } else {
            account.log("onUpgrade: download url: " + upgrade_url + ", upgrade disabled by policy");
          }
        }
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.onUpgrade(): " + e.Message);
      }
    }

    public void deliverNotification(string title, string message, string notificationId)
    {
      try {
        account.log("deliverNotification: t=" + DateTime.Now.Ticks);
        // The notification is delivered later on the UI thread, while Ding runs immediately on the
        // calling thread.
        MainForm.Instance.BeginInvoke(new Action(() => {
          account.deliverNotification(title, message, notificationId);
        }));
        account.Ding();
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.deliverNotification(): " + e.Message);
      }
    }

    public void setUnreadCount(int count)
    {
      try {
        account.log("FL_UI.setUnreadCount(" + count + ")");
        account.setUnreadConvs(count);
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.setUnreadCount(): " + e.Message);
      }
    }

    public void setOnline(bool is_online)
    {
      try {
        MainForm.Instance.BeginInvoke(new Action(() => {
          account.log("FL_UI.setOnline(" + is_online + ")");
          account.setOnline(is_online);
        }));
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.setOnline(): " + e.Message);
      }
    }

    public void openInBrowser(string url)
    {
      try
      {
        string[] safe_protocols = new string[] { "http", "https" };
        Uri uri = new Uri(url);
        if (!safe_protocols.Contains(uri.Scheme))
        {
          return;
        }

        ValmezaAPI.SystemExecute(url);
      } catch(Exception e)
      {
        ValmezaAPI.log("FLUI.openInBrowser(): " + e.Message);
      }
    }

    public void openPopup(string url, int width, int height)
    {
      try
      {
        account.log("FL_UI.openPopup (@" + url + " "+width+"X"+height + "): url: " + url);
        // The backslash is escaped first so the escapes added afterward are not doubled; this lets
        // the URL sit inside a single-quoted JavaScript string. For example it's becomes it\'s,
        // and a null URL becomes empty.
        string safeUrl = (url ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        // 1000000 is added to both sizes before they go into the features string; for example,
        // width 800 becomes 1000800.
        string script = String.Format("window.open('{0}','_new','width={1},height={2}');", safeUrl, 1000000 + width, 1000000 + height);
        account.Frame.Browser.ExecuteScriptAsync(script);
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.openPopup(): " + e.Message);
      }
    }

    public void updateAccountData(string json_data)
    {
      try
      {
        ValmezaAPI.log("updateAccountData: " + json_data);
        // Display name, initials and color are replaced only when the new value is not blank,
        // while Email is always replaced, even with null.
        AccountData account_data = (AccountData)SimpleJson.SimpleJson.DeserializeObject(json_data, typeof(AccountData));
        if (!string.IsNullOrWhiteSpace(account_data.display_name)) account.DisplayName = account_data.display_name;
        account.Email = account_data.display_address;
        if (!string.IsNullOrWhiteSpace(account_data.initial)) account.Initials = account_data.initial;
        if (!string.IsNullOrWhiteSpace(account_data.color)) account.Color = account_data.color;
        account.log(String.Format("updateAccountData, guid given: {0}, existing: {1}", account_data.account_id, account.Guid));
        // The page's account_id is adopted only while the account still holds one of these two
        // placeholder GUIDs; an existing real GUID is kept.
        if (account.Guid == "legacy-guid" || account.Guid == "new-guid")
        {
          account.setGuid(account_data.account_id);
        }
        account.StoreConfig();
        ValmezaAPI.instance.updateSelector();
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.updateAccountData(): " + e.Message);
      }
    }

    /// <summary>
    /// Target type for deserializing the menu JSON, whose fields are matched by name, as in
    /// [{"item_id":"x","title":"X"}].
    /// </summary>
    private class AccountMenuItem
    {
      public string item_id = "";
      public string title = "";
    }

    public void populateAccountMenu(string json_data)
    {
      try
      {
        account.log("FL_UI.populateAccountMenu()");
        // The menu is cleared first, so each call replaces the entries instead of appending;
        // updateMenu at the end applies the new set.
        frame.clearMenu(false);
        List<AccountMenuItem> items = (List<AccountMenuItem>)SimpleJson.SimpleJson.DeserializeObject(json_data,
              typeof(List<AccountMenuItem>));

        foreach (AccountMenuItem item in items)
        {
          // The page's logout entry is never added to the menu.
          if (item.item_id == "account_menu_logout") continue;
          frame.addMenuItem(item.item_id, item.title);
        }
        frame.updateMenu();
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.populateAccountMenu(): " + e.Message);
      }
    }

    public void returnCheck(bool b)
    {
      try
      {
        if (frame == null)
        {
          account.log("returnCheck, frame==null");
          return;
        }
        account.log(String.Format("returnCheck, b={0}", b));
        // Trace with MAX_RELOAD_COUNT 3: failures one to three reload the browser as reloadCount
        // goes 1, 2, 3; the fourth consecutive failure hides the browser and shows a message.
        if (!b)
        {
          if (reloadCount < MAX_RELOAD_COUNT)
          {
            reloadCount += 1;
            account.log("UIJs, automatic reload, try=" + reloadCount);
            frame.reloadBrowser();
          }
          else
          {
            account.log("UIJs, automatic reload failed after MAX tries");
            // Invoke runs this on the frame's thread and blocks here until the message box is
            // dismissed.
            frame.Invoke(new Action(() => {
              frame.hideBrowser();
              MessageBox.Show("Connection problems, please reload manually!", "Valmeza", MessageBoxButtons.OK);
            }));
          }
        }
        else
        {
          reloadCount = 0;
        }
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.returnCheck(): " + e.Message);
      }
    }

    public bool accountLoggedIn(string ticket, string email, string guid)
    {
      try
      {
        account.log("FL_UI.loggedIn called, email=" + email + ", guid=" + guid);
        // The ticket, cookies, config and activation are updated only when setGuid returns true.
        // The window closes with OK either way, and the method always returns true.
        if (account.setGuid(guid))
        {
          account.Ticket = ticket;

          // Runs before StoreConfig, so the copied cookies are already on the account when the
          // config is stored.
          checkCookies(false);
          account.StoreConfig();
          account.loginStatus = ValmezaAccount.LoginStatus.Successful;
          ValmezaAPI.instance.activateAccount(account, true);
        }
        frame.SafeCloseWindow(DialogResult.OK);
      } catch (Exception e)
      {
        ValmezaAPI.log("FLUI.accountLoggedIn(): " + e.Message);
      }
      return true;
    }

    public bool loginFailed(string errorCode)
    {
      account.log("FL_UI.loginFailed called, errorCode=" + errorCode);
      frame.SafeCloseWindow(DialogResult.Cancel);
      return true;
    }

    /// <summary>
    /// Deletes the account's cookies, then visits the browser's cookies for BASEURI and waits up to
    /// 5 seconds for Visit to signal a match. If nothing matches, the wait times out. With remove
    /// true, visited cookies are deleted in the browser and none are copied. The return value is
    /// true whatever the visit returns.
    /// </summary>
    public bool checkCookies(bool remove = false)
    {
      this.removeCookies = remove;
      bool ret = false;
      if (frame.cookieManager != null)
      {
        account.DeleteCookies();
        try
        {
          // Resetting before the visit keeps a signal left over from an earlier call from ending
          // this wait early.
          waiter.Reset();
          ret = frame.cookieManager.VisitUrlCookies(ValmezaAPI.BASEURI, true, this);
          waiter.WaitOne(5000);
        }
        catch (Exception e)
        {
          account.log(e.Message);
        }
      }

      return true;
    }

    public bool Visit(CefSharp.Cookie cookie, int count, int total, ref bool deleteCookie)
    {
      deleteCookie = removeCookies;
      if ("https://" + cookie.Domain + cookie.Path == ValmezaAPI.BASEURI)
      {
        if (!deleteCookie)
        {
          account.log(String.Format("cookie visited: {0} of {1}: {2} - {3} - {4}", count, total, cookie.Domain, cookie.Path, cookie.ToString()));
          System.Net.Cookie cc = new System.Net.Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain);
          account.AddCookie(cc);
        }

        waiter.Set();
      }
      // Returning true tells CefSharp to go on to the next cookie.
      return true;
    }
  }
}
