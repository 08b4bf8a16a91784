/*
 * Holds the codes and field sets of SOCKS proxy messages: command, address-type and
 * authentication-method values, plus request, reply and username/password records that each expose
 * their bytes through a Buffer property.
 */
using System;

namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// These values match the command codes of SOCKS5.
	/// </summary>
	internal enum SocksCommand : int
	{
		Connect      = 1,
		Bind         = 2,
		UdpAssociate = 3
	}

	internal enum SocksAddressType : int
	{
		IPv4       = 1,
		DomainName = 3,
		IPv6       = 4
	}

	internal enum SocksAuthMethod : int
	{
		NoAuth       = 0,
		GssApi       = 1,
		UserPassword = 2,
		NoAcceptable = 255
	}

	/// <summary>
	/// Only Connect and Bind, which are the same two command codes a SOCKS4 request uses.
	/// </summary>
	internal enum ProxyCommand : int
	{
		Connect = 1,
		Bind    = 2
	}

	internal class SocksRequest
	{
		private byte[] buffer;

		public ProxyCommand Command { get; set; }
		public short Port { get; set; }
		public int Address { get; set; }
		public string Host { get; set; }
		public byte[] Buffer { get; set; }
	}

	internal class SocksReply
	{
		private byte[] buffer;

		public SocksCommand Command { get; set; }
		public int Address { get; set; }
		public short Port { get; set; }
		public byte[] Buffer { get; set; }
	}

	internal class ProxyAuthRequest
	{
		private byte[] buffer;

		public string UserName { get; set; }
		public string Password { get; set; }
		public byte[] Buffer { get; }
	}
}
