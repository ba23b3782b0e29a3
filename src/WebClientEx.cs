/*
 * A WebClient whose requests can use an HTTP verb the caller sets through Method.
 */
using System;
using System.Net;

namespace Valmeza
{
	public 		class 				WebClientEx: WebClient
	{
		public 	String 				Method
		{
			get { return(method); }
			set { method = value; }
		}
		private String 				method;

		protected 		override 	WebRequest GetWebRequest(Uri address)
		{
			WebRequest result = base.GetWebRequest(address);
			// A null or empty Method keeps whatever verb WebClient chose for the call.
			if(!String.IsNullOrEmpty(Method)) 
				result.Method = Method;
			return(result);
		}
	}
}
