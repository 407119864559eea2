// Part of the SelterenServer stand-in (see Program.cs): one request's method and parameters.

using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace SelterenServer
{
	/// <summary>
	/// A failure, answered with its HTTP status and a line of text.
	/// </summary>
	public sealed class ApiException : Exception
	{
		public ApiException(int a_status, string a_message) : base(a_message)
		{
			Status = a_status;
		}

		public int	Status	{ get; }
	}

	/// <summary>
	/// The parameters of the query and of the form body together (the body wins on a clash). The
	/// body is read raw and parsed as urlencoded whatever its Content-Type says, since
	/// WebClient.UploadData in Server.ProcessList sends it with none. The method is the query's
	/// `method` (GET ?method=PUT or ?method=DELETE), else the request's own.
	/// </summary>
	public sealed class ApiRequest
	{
		readonly Dictionary<string, string>	m_values;

		ApiRequest(string a_method, Dictionary<string, string> a_values)
		{
			Method = a_method;
			m_values = a_values;
		}

		public string	Method	{ get; }

		public static async Task<ApiRequest> ReadAsync(HttpRequest a_request)
		{
			Dictionary<string, string>	l_values = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> l_pair in a_request.Query)
			{
				l_values[l_pair.Key] = First(l_pair.Value);
			}

			using (StreamReader l_reader = new StreamReader(a_request.Body, new UTF8Encoding(false)))
			{
				string		l_body = await l_reader.ReadToEndAsync();
				if (l_body.Length > 0)
				{
					foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> l_pair in QueryHelpers.ParseQuery(l_body))
					{
						l_values[l_pair.Key] = First(l_pair.Value);
					}
				}
			}

			string		l_method = a_request.Method;
			if (l_values.TryGetValue("method", out string? l_override) && l_override.Length > 0)
			{
				l_method = l_override;
			}
			return new ApiRequest(l_method.ToUpperInvariant(), l_values);
		}

		static string First(Microsoft.Extensions.Primitives.StringValues a_values)
		{
			return a_values.Count > 0 ? (a_values[0] ?? "") : "";
		}

		/// <summary>
		/// The value, or null when the parameter is absent.
		/// </summary>
		public string? Get(string a_name)
		{
			return m_values.TryGetValue(a_name, out string? l_value) ? l_value : null;
		}

		public string Require(string a_name)
		{
			return Get(a_name) ?? throw new ApiException(400, "missing parameter " + a_name);
		}

		/// <summary>
		/// An integer parameter, or null when absent; anything else is a 400.
		/// </summary>
		public int? Int(string a_name)
		{
			string?		l_value = Get(a_name);
			if (l_value == null)
			{
				return null;
			}
			if (int.TryParse(l_value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int l_result) == false)
			{
				throw new ApiException(400, "parameter " + a_name + " is not an integer: " + l_value);
			}
			return l_result;
		}

		public int RequireInt(string a_name)
		{
			return Int(a_name) ?? throw new ApiException(400, "missing parameter " + a_name);
		}

		/// <summary>
		/// A Base64 parameter decoded, or null when absent; bad Base64 is a 400.
		/// </summary>
		public byte[]? Base64(string a_name)
		{
			string?		l_value = Get(a_name);
			if (l_value == null)
			{
				return null;
			}
			try
			{
				return Convert.FromBase64String(l_value);
			}
			catch (FormatException)
			{
				throw new ApiException(400, "parameter " + a_name + " is not Base64");
			}
		}
	}
}
