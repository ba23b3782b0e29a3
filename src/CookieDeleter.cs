/*
 * Deletes every cookie in CefSharp's global cookie store when an instance is constructed, by
 * passing itself as the visitor. Errors from the cookie manager are logged instead of thrown.
 */
using System;
using CefSharp;
using System.Net;
using Microsoft.Win32;

namespace Valmeza
{
    public class CookieDeleter : ICookieVisitor
    {
        public CookieDeleter()
        {
            deleteAllCookies();
        }

        public void deleteAllCookies()
        {
            bool visitResult = false;
            try
            {
                visitResult = Cef.GetGlobalCookieManager().VisitAllCookies(this);
            }
            catch (Exception ex)
            {
                ValmezaAPI.log(ex.Message, 0, false);
            }
        }

        public bool Visit(CefSharp.Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            // Flagging each cookie for deletion and returning true makes CEF delete it and
            // continue to the next one.
            deleteCookie = true;
            return true;
        }
    }
}
