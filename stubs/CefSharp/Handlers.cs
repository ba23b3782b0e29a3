// Stands in for the browser engine (CefSharp), for running the program under Mono:
// the handler interfaces the program implements and the types in their signatures.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;

namespace CefSharp
{
    public enum CefErrorCode { None = 0, Failed = -2, Aborted = -3, TimedOut = -7, ConnectionRefused = -102, NameNotResolved = -105 }
    public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed }
    public enum UrlRequestStatus { Unknown, Success, IoPending, Canceled, Failed }
    public enum CefReturnValue { Cancel, Continue, ContinueAsync }
    public enum CefFocusSource { FocusSourceNavigation, FocusSourceSystem }
    public enum CefFileDialogMode { Open, OpenMultiple, OpenFolder, Save }
    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }
    public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }
    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 2, ControlDown = 4, AltDown = 8, IsKeyPad = 512 }
    public enum CefMenuCommand { Back = 100, Forward, Undo = 110, Redo, Cut, Copy, Paste, Delete, SelectAll, Find = 130, Print, ViewSource, AddToDictionary = 206 }

    public class BindingOptions { }

    public interface IBrowserHost
    {
        IntPtr GetWindowHandle();
    }

    public interface IBrowser
    {
        int Identifier { get; }
        bool IsPopup { get; }
        bool IsDisposed { get; }
        IBrowserHost GetHost();
    }

    public interface IWebBrowser
    {
        void Load(string url);
    }

    public interface IPostDataElement
    {
        byte[] Bytes { get; set; }
    }

    public interface IPostData
    {
        IPostDataElement CreatePostDataElement();
        bool AddElement(IPostDataElement element);
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
        ulong Identifier { get; }
        IPostData PostData { get; }
        NameValueCollection Headers { get; set; }
        void InitializePostData();
    }

    public interface IFrame
    {
        IRequest CreateRequest(bool initializePostData);
        void LoadRequest(IRequest request);
    }

    public interface IResponse
    {
        int StatusCode { get; }
    }

    public interface IRequestCallback
    {
        void Continue(bool allow);
    }

    public interface IFileDialogCallback
    {
        void Cancel();
    }

    public interface IWindowInfo
    {
        int Width { get; set; }
        int Height { get; set; }
        void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom);
    }

    public interface IContextMenuParams
    {
        string LinkUrl { get; }
        string UnfilteredLinkUrl { get; }
        string SelectionText { get; }
        bool IsEditable { get; }
    }

    public interface IMenuModel
    {
        int Count { get; }
        bool Clear();
        bool AddItem(CefMenuCommand commandId, string label);
        bool Remove(CefMenuCommand commandId);
        CefMenuCommand GetCommandIdAt(int index);
        bool SetLabel(CefMenuCommand commandId, string label);
        bool SetVisible(CefMenuCommand commandId, bool visible);
    }

    public interface IAuthCallback { }
    public interface ISslInfo { }
    public interface ISelectClientCertificateCallback { }
    public interface IResponseFilter { }
    public interface IPopupFeatures { }
    public interface IBrowserSettings { }
    public interface IRunContextMenuCallback { }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; internal set; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public string Url { get; internal set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public string Url { get; internal set; }
        public int HttpStatusCode { get; internal set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public string FailedUrl { get; internal set; }
        public CefErrorCode ErrorCode { get; internal set; }
        public string ErrorText { get; internal set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; internal set; }
        public string Source { get; internal set; }
        public int Line { get; internal set; }
    }

    public class IsBrowserInitializedChangedEventArgs : EventArgs
    {
        public bool IsBrowserInitialized { get; internal set; }
    }

    public interface IFocusHandler
    {
        void OnGotFocus();
        bool OnSetFocus(CefFocusSource source);
        void OnTakeFocus(bool next);
    }

    public interface ILoadHandler
    {
        void OnLoadingStateChange(IWebBrowser browserControl, LoadingStateChangedEventArgs loadingStateChangedArgs);
        void OnFrameLoadStart(IWebBrowser browserControl, FrameLoadStartEventArgs frameLoadStartArgs);
        void OnFrameLoadEnd(IWebBrowser browserControl, FrameLoadEndEventArgs frameLoadEndArgs);
        void OnLoadError(IWebBrowser browserControl, LoadErrorEventArgs loadErrorArgs);
    }

    public interface IDialogHandler
    {
        bool OnFileDialog(IWebBrowser browserControl, IBrowser browser, CefFileDialogMode mode, string title, string defaultFilePath, List<string> acceptFilters, int selectedAcceptFilter, IFileDialogCallback callback);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser browserControl, IBrowser browser);
        bool DoClose(IWebBrowser browserControl, IBrowser browser);
        void OnBeforeClose(IWebBrowser browserControl, IBrowser browser);
    }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect);
        bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath);
        CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
        bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status);
        bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl);
        bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url);
        void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser);
        bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
    }

    // Plain implementations handed to the handlers.
    internal class PostData : IPostData
    {
        internal List<IPostDataElement> Elements = new List<IPostDataElement>();
        public IPostDataElement CreatePostDataElement() { return new PostDataElement(); }
        public bool AddElement(IPostDataElement element) { Elements.Add(element); return true; }
    }

    internal class PostDataElement : IPostDataElement
    {
        public byte[] Bytes { get; set; }
    }

    internal class Request : IRequest
    {
        static long ids;
        public string Url { get; set; }
        public string Method { get; set; } = "GET";
        public ulong Identifier { get; } = (ulong)System.Threading.Interlocked.Increment(ref ids);
        public IPostData PostData { get; private set; }
        public NameValueCollection Headers { get; set; } = new NameValueCollection();
        public void InitializePostData() { PostData = new PostData(); }
    }

    internal class Response : IResponse
    {
        public int StatusCode { get; set; }
    }

    internal class RequestCallback : IRequestCallback, IFileDialogCallback
    {
        /// <summary>
        /// Continue does nothing in this stub, so allowing or denying has no effect and no request
        /// resumes, unlike CefSharp, where it resumes or cancels the pending request. Cancel
        /// likewise does nothing here, while CefSharp's file dialog callback ends the dialog
        /// without a selection.
        /// </summary>
        public void Continue(bool allow) { }
        public void Cancel() { }
    }

    internal class WindowInfo : IWindowInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        internal IntPtr Parent;
        /// <summary>
        /// Only the parent handle is kept in this stub; the left, top, right and bottom bounds are
        /// ignored, unlike CefSharp, which makes the browser a child window placed at that
        /// rectangle.
        /// </summary>
        public void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom) { Parent = parentHandle; }
    }

    internal class ContextMenuParams : IContextMenuParams
    {
        public string LinkUrl { get; set; }
        public string UnfilteredLinkUrl { get; set; }
        public string SelectionText { get; set; }
        /// <summary>
        /// This always gives false in this stub, unlike CefSharp, where it tells whether the
        /// context menu was opened on an editable element such as a text field.
        /// </summary>
        public bool IsEditable { get { return false; } }
    }

    internal class MenuModel : IMenuModel
    {
        internal class Item { public CefMenuCommand Id; public string Label; public bool Visible = true; }
        internal List<Item> Items = new List<Item>();
        Item find(CefMenuCommand id) { return Items.Find(i => i.Id == id); }
        public int Count { get { return Items.Count; } }
        public bool Clear() { Items.Clear(); return true; }
        public bool AddItem(CefMenuCommand commandId, string label) { Items.Add(new Item { Id = commandId, Label = label }); return true; }
        public bool Remove(CefMenuCommand commandId) { return Items.Remove(find(commandId)); }
        public CefMenuCommand GetCommandIdAt(int index) { return Items[index].Id; }
        public bool SetLabel(CefMenuCommand commandId, string label) { Item i = find(commandId); if (i != null) i.Label = label; return i != null; }
        public bool SetVisible(CefMenuCommand commandId, bool visible) { Item i = find(commandId); if (i != null) i.Visible = visible; return i != null; }
    }
}
