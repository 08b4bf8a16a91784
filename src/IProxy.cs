using System.Net;
using Weldatia.Net;
namespace Weldatia.Net
{
	#region Proxies
	/// <summary>
	/// IProxy is neccessary in order to support SOCKS4, SOCKS5, PROXY,
	/// OPEN, PIPE and HTTP Tunnel proxies.
	/// </summary>
	public interface IProxy
	{
		/// <summary>
		/// Implementers carry the proxy settings, and the socket decides how to connect from
		/// ProxyType.
		/// </summary>
		ProxyTypes ProxyType{get; set;}
		EndPoint ProxyEndPoint{get; set;}
		string ProxyLogonName{get; set;}
		string ProxyLogonPassword{get;set;}
	}
	#endregion

	/// <summary>
	/// Specifies which proxy type to use
	/// </summary>
	public enum ProxyTypes{
		/// <summary>
		/// No proxy is used
		/// </summary>
		None = 0,
		/// <summary>
		/// Sock 4 message format: VN(1), CD(1), DSTPORT(2) DSTIP(4) &lt;NULL - byte [uid]&gt;
		/// </summary>
		Socks4 = 1,
		/// <summary>
		/// These values follow on one by one after Socks4; code may compare against them as
		/// numbers.
		/// </summary>
		Socks5 = 2,
		User   = 3,
		Site   = 4,
		Proxy  = 5,
		Open   = 6,
		Pipe   = 7,
		HttpTunnel = 8
	}
}
