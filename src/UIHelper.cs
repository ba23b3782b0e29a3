/*
 * Takes a tag name reported from the page and asks the owning BrowserWindow to show its popup
 * menu, passing false for text fields and true for images.
 */
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Web;

namespace Valmeza
{
	public	class 				UIHelper
	{
		private BrowserWindow		window = null;

		/// <summary>
		/// Starts unsignaled, so a WaitOne on it blocks until Set is called.
		/// </summary>
		public AutoResetEvent waitHandle = new AutoResetEvent(false);

		public 						UIHelper(BrowserWindow window)
		{
			this.window = window;
		}

		public bool 				returnPopupMenuRequest(string value)
		{
			ValmezaAPI.log("UIHelper.returnFocusedElement called, value=" + value, 0, false);

			// Tags other than these three show no menu, yet still return true.
			if(value == "TEXTAREA" || value == "INPUT")
			{
				window.showPopupMenu(false);
			}
			else if(value == "IMG")
			{
				window.showPopupMenu(true);
			}
			
			return(true);
		}

		public bool 				test(string parameter)
		{
			return(true);
		}
	}
}
