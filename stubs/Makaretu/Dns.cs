// Stand-in for Makaretu.Dns / Makaretu.Dns.Multicast (mDNS service discovery): DNS names and records work; the multicast service sends and receives nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Makaretu.Dns
{
	/// <summary>
	/// DomainName and the record classes only hold data; MulticastService.Start and SendQuery have
	/// empty bodies, so unlike Makaretu's multicast service nothing goes on the network and neither
	/// event is raised.
	/// </summary>
	public enum DnsType { A = 1, TXT = 16, ANY = 255 }

	public class DomainName
	{
		public DomainName(string name)
		{
			Labels = (name ?? string.Empty).TrimEnd('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public IReadOnlyList<string> Labels { get; }

		public bool IsSubdomainOf(DomainName domain)
		{
			int n = domain.Labels.Count;
			return Labels.Count > n && Labels.Skip(Labels.Count - n).SequenceEqual(domain.Labels, StringComparer.OrdinalIgnoreCase);
		}

		public override string ToString() => string.Join(".", Labels);
	}

	public class ResourceRecord
	{
		public DomainName Name { get; set; }
		public TimeSpan TTL { get; set; }
	}

	public class TXTRecord : ResourceRecord
	{
		public List<string> Strings { get; set; } = new List<string>();
	}

	public class Message
	{
		public List<ResourceRecord> Answers { get; } = new List<ResourceRecord>();
		public List<ResourceRecord> AdditionalRecords { get; } = new List<ResourceRecord>();
	}

	public class MessageEventArgs : EventArgs
	{
		public Message Message { get; set; }
	}

	public class NetworkInterfaceEventArgs : EventArgs { }

	public class MulticastService
	{
		public event EventHandler<NetworkInterfaceEventArgs> NetworkInterfaceDiscovered;
		public event EventHandler<MessageEventArgs> AnswerReceived;
		public void Start() { }
		public void SendQuery(DomainName name, int klass = 1, DnsType type = DnsType.ANY) { }
	}
}
