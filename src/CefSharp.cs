/*
 * Registers a custom valmeza-file URL scheme with CefSharp that redirects its requests to
 * ValmezaAPI.BASEURI, and supplies a download handler. ValmezaFileScheme acts as scheme
 * definition, factory and handler at once.
 */
using System;  
using System.Windows.Forms;  

namespace Valmeza {
    public class ValmezaFileScheme : CefSharp.CefCustomScheme, CefSharp.ISchemeHandler, CefSharp.ISchemeHandlerFactory  {  
        public bool ProcessRequestAsync(CefSharp.IRequest request, CefSharp.ISchemeHandlerResponse response, CefSharp.OnRequestCompletedHandler requestCompletedCallback)  
        {  
            String valmezaFileUrl = request.Url.Replace("valmeza-file://", ValmezaAPI.BASEURI);
            response.RedirectUrl = valmezaFileUrl;
            // The type is fixed to PNG whatever the redirect target holds.
            response.MimeType = "image/png";
            response.CloseStream = true;
            // The callback runs before returning true, so the request is completed synchronously.
            requestCompletedCallback();
            return true;  
        }  

        public CefSharp.ISchemeHandler Create()
        {  
            // The same instance serves every request, so the handler keeps no per-request state.
            return this;  
        }

        public ValmezaFileScheme()
        {
            SchemeHandlerFactory = this;
            IsStandard = false;
            SchemeName = "valmeza-file";
            DomainName = "";
        }


    }  

    public class DownloadHandler : CefSharp.IDownloadHandler
    {
        BrowserWindow browserwindow = null;

        public DownloadHandler(BrowserWindow bw)
        {
            browserwindow = bw;
        }

        public bool OnBeforeDownload(CefSharp.DownloadItem downloadItem, out String downloadPath, out bool showDialog)
        {
            // No download path is set and no dialog is requested.
            downloadPath = null;
            showDialog = false;
            return false;

        }

        public bool OnDownloadUpdated(CefSharp.DownloadItem downloadItem)
        {
            return false;
        }
    }
}
