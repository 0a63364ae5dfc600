/*
 * Base for an action that answers the current HTTP request: a subclass fills BytesData or
 * StringData, MD5, Len and Cypher, or sets Error, and then calls Execute, which writes custom
 * status headers and a body through HttpContext.Current. The success and error paths write the
 * same five headers and differ only in the error-status value and in which body follows. Cypher
 * must be set before Execute, because both header writers read its SessionID. Query parameters are
 * parsed either from a base64-packed key or from the plain query string.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Text;

using Norvatro.Norverex.Apps4.Core.Acces;
using Norvatro.Norverex.Apps4.Core.Dump;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.DataProvider;
using static Norvatro.Norverex.Apps4.Core.Common.Logger;
using System.Data;

using Common;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
	/// <summary>
	/// Description résumée de ActionBase.
	/// </summary>
	public class ActionBase : IDisposable
	{
		#region Fields

		private byte[] _BytesData;
		private string _StringData = string.Empty;
		private string _MD5 = string.Empty;
		private string _Len = string.Empty;
		private string _Error = string.Empty;
		private CypherConfiguration _Cypher;
		private Dictionary<string, string> _QueryParameters = new Dictionary<string, string>();

		#endregion

		#region Properties

		public byte[] BytesData
		{
			get { return _BytesData; }
			set { _BytesData = value; }
		}
		public string StringData
		{
			get { return _StringData; }
			set { _StringData = value; }
		}
		public string MD5
		{
			get { return _MD5; }
			set { _MD5 = value; }
		}
		public string Len
		{
			get { return _Len; }
			set { _Len = value; }
		}
		public string Error
		{
			get { return _Error; }
			set { _Error = value; }
		}
		public CypherConfiguration Cypher
		{
			get { return _Cypher; }
			set { _Cypher = value; }
		}

		public Dictionary<string, string> QueryParameters
		{
			get { return _QueryParameters; }
			set { _QueryParameters = value; }
		}
		
		#endregion

		public ActionBase()
		{
		}
		~ActionBase()
		{
		}

		#region Protected and Private Methods

		protected bool rethrow = false;

		#endregion

		#region IDisposable Members

		public virtual void Dispose()
		{
			BytesData = null;
			StringData = null;
			// Clears and then drops the dictionary, leaving QueryParameters null, so after Dispose
			// the instance must not be reused.
			QueryParameters.Clear();
			QueryParameters = null;
			Cypher = null;
		}

		#endregion

		#region Protected Methods

		public virtual void Execute()
		{
			if (string.IsNullOrEmpty(Error))
			{
				WriteHeaderResponse();
				WriteResponse();
			}
			else
			{
				// On error, MD5 and Len describe the error text; Len is its character count, so a
				// 12-character message gives "12".
				MD5 = DumpHelper.GetMD5(Error);
				Len = Error.Length.ToString();
				WriteHeaderError();
				WriteError();
			}
		}

		protected virtual void WriteResponse()
		{
			// StringData wins when it is non-empty, and BytesData is written only otherwise; when
			// both are empty the body stays empty, though the headers have already gone out.
			if (!string.IsNullOrEmpty(StringData))
			{
				HttpContext.Current.Response.Write(StringData);
			}
			else if (BytesData != null)
			{
				HttpContext.Current.Response.BinaryWrite(BytesData);
			}
		}

		protected virtual void WriteError()
		{
			if (!string.IsNullOrEmpty(Error))
			{
				HttpContext.Current.Response.Write(Error);
			}
		}

		protected void WriteHeaderResponse()
		{
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Error_Header, NorverexConstant.Norverex_Error_Header_OK);
			// If Cypher is null this throws NullReferenceException.
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Context_Header, Cypher.SessionID);
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Passwd_Header, NorverexConstant.Norverex_Passwd_Header_OK);
			// Len and MD5 are sent as they stand, so on the success path a subclass must set them
			// before Execute; otherwise they go out as empty strings.
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Len_Header, Len);
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_MD5_Header, MD5);
		}

		protected void WriteHeaderError()
		{
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Error_Header, NorverexConstant.Norverex_Error_Header_NOK);
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Context_Header, Cypher.SessionID);
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Passwd_Header, NorverexConstant.Norverex_Passwd_Header_OK);
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_Len_Header, Len);
			HttpContext.Current.Response.AddHeader(NorverexConstant.Norverex_MD5_Header, MD5);
		}

		#endregion

		private void setParameters()
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			string query = string.Empty;

			// When the packed key is present, the plain query string is ignored entirely.
			if (!string.IsNullOrEmpty(HttpContext.Current.Request.Params[NorverexConstant.Norverex_QueryKey_d]))
			{
				//10.3.3.9 Modif Pour compatibilité du UrlEncode avec IIS7.
				string base64ParameterQueryString = HttpContext.Current.Request.Params[NorverexConstant.Norverex_QueryKey_d];
				// Request decoding turns an unencoded '+' into a space, so putting the '+' back
				// lets FromBase64String accept the text instead of throwing FormatException.
				string encodedText = base64ParameterQueryString.Replace(" ", "+");
				byte[] mybyte = Convert.FromBase64String(encodedText);
				query = System.Text.Encoding.ASCII.GetString(mybyte);
				//10.3.3.9 Fin du Modif Pour compatibilité du UrlEncode avec IIS7
				string[] array = query.Split('&');
				foreach (string q in array)
				{
					// Only the text up to a second '=' is kept as the value, and a piece with no
					// '=' makes param[1] throw IndexOutOfRangeException. Later duplicates
					// overwrite earlier ones: "a=1&b=2&a=3" gives a=3 and b=2.
					string[] param = q.Split('=');
					if (!parameters.ContainsKey(param[0]))
						parameters.Add(param[0], param[1]);
					else
						parameters[param[0]] = param[1];
				}
			}
			else
			{
				foreach (string key in HttpContext.Current.Request.QueryString.AllKeys)
				{
					if (!parameters.ContainsKey(key))
						parameters.Add(key, HttpContext.Current.Request.QueryString[key]);
					else
						parameters[key] = HttpContext.Current.Request.QueryString[key];
				}
			}
			// Replaces the dictionary instance rather than merging into the existing one.
			this.QueryParameters = parameters;
		}

	}
}
