// Replacement for the Workstation.UaClient package (not served): the OPC UA types the program carries
// (node ids, names, values, the Browse/Read/Write messages), own code written from the program's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Workstation.ServiceModel.Ua
{
	public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }
	public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }
	public enum UserTokenType { Anonymous = 0, UserName = 1, Certificate = 2, IssuedToken = 3 }
	public enum BrowseDirection { Forward = 0, Inverse = 1, Both = 2 }
	public enum CommunicationState { Created, Opening, Opened, Closing, Closed, Faulted }

	[Flags]
	public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }

	[Flags]
	public enum BrowseResultMask { None = 0, ReferenceTypeId = 1, IsForward = 2, NodeClass = 4, BrowseName = 8, DisplayName = 16, TypeDefinition = 32, All = 63 }

	public static class AttributeIds
	{
		public const uint Value = 13;
	}

	/// <summary>Node id: numeric (uint), string, Guid or opaque (byte[]) identifier in a namespace.</summary>
	public class NodeId
	{
		/// <summary>
		/// NodeId has no Equals, GetHashCode or == of its own in this stub, so two ids with the
		/// same namespace and identifier compare unequal and miss as dictionary keys; the library's
		/// NodeId compares by value.
		/// </summary>
		public NodeId(uint identifier, ushort namespaceIndex = 0) { Identifier = identifier; NamespaceIndex = namespaceIndex; }
		public NodeId(string identifier, ushort namespaceIndex = 0) { Identifier = identifier; NamespaceIndex = namespaceIndex; }
		public NodeId(Guid identifier, ushort namespaceIndex = 0) { Identifier = identifier; NamespaceIndex = namespaceIndex; }
		public NodeId(byte[] identifier, ushort namespaceIndex = 0) { Identifier = identifier; NamespaceIndex = namespaceIndex; }

		public object Identifier { get; }
		public ushort NamespaceIndex { get; }

		/// <summary>Parses "i=85", "ns=1;s=Name", "ns=1;g=guid", "ns=1;b=base64".</summary>
		public static NodeId Parse(string s)
		{
			ushort ns = 0;
			if (s.StartsWith("ns="))
			{
				int semi = s.IndexOf(';');
				ns = ushort.Parse(s.Substring(3, semi - 3));
				s = s.Substring(semi + 1);
			}
			string v = s.Substring(2);
			switch (s.Substring(0, 2))
			{
				case "i=": return new NodeId(uint.Parse(v), ns);
				case "s=": return new NodeId(v, ns);
				case "g=": return new NodeId(Guid.Parse(v), ns);
				case "b=": return new NodeId(Convert.FromBase64String(v), ns);
			}
			throw new FormatException("Not a node id: " + s);
		}

		public override string ToString()
		{
			string t = Identifier is uint ? "i=" : Identifier is string ? "s=" : Identifier is Guid ? "g=" : "b=";
			string v = Identifier is byte[] b ? Convert.ToBase64String(b) : Identifier.ToString();
			return (NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex + ";") + t + v;
		}
	}

	/// <summary>Node id that may name its namespace by URI instead of index (as a browse returns it).</summary>
	public class ExpandedNodeId
	{
		public ExpandedNodeId(NodeId nodeId, string namespaceUri = null, uint serverIndex = 0) { NodeId = nodeId; NamespaceUri = namespaceUri; ServerIndex = serverIndex; }

		public NodeId NodeId { get; }
		public string NamespaceUri { get; }
		public uint ServerIndex { get; }

		/// <summary>The local node id, with a namespace URI turned into its index in the server's namespace table.</summary>
		public static NodeId ToNodeId(ExpandedNodeId value, IList<string> namespaceUris)
		{
			if (value == null) return null;
			if (value.NamespaceUri == null) return value.NodeId;
			int ns = namespaceUris.IndexOf(value.NamespaceUri);
			if (ns < 0) return null;
			object id = value.NodeId.Identifier;
			return id is uint u ? new NodeId(u, (ushort)ns) : id is string s ? new NodeId(s, (ushort)ns)
				: id is Guid g ? new NodeId(g, (ushort)ns) : new NodeId((byte[])id, (ushort)ns);
		}

		public override string ToString() => (NamespaceUri == null ? "" : "nsu=" + NamespaceUri + ";") + NodeId;
	}

	public class QualifiedName
	{
		public QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }
		public string Name { get; }
		public ushort NamespaceIndex { get; }
		/// <summary>"1:Name" outside namespace 0, "Name" in it.</summary>
		public override string ToString() => NamespaceIndex == 0 ? Name : NamespaceIndex + ":" + Name;
	}

	/// <summary>A value with its status and time stamps; Value holds the variant's .NET value (arrays as T[]).</summary>
	public class DataValue
	{
		/// <summary>
		/// Time stamps are not kept: the decoder skips SourceTimestamp and ServerTimestamp, which
		/// the library's DataValue exposes.
		/// </summary>
		public DataValue(object value, uint statusCode = 0) { Value = value; StatusCode = statusCode; }
		public object Value { get; }
		public uint StatusCode { get; }
		public override string ToString() => Value?.ToString() ?? "";
	}

	public class ServiceResultException : Exception
	{
		public ServiceResultException(uint statusCode, string message = null)
			: base(message ?? "Service result 0x" + statusCode.ToString("X8"))
		{
			HResult = unchecked((int)statusCode);
		}
	}

	public class ApplicationDescription
	{
		public string ApplicationUri { get; set; }
		public string ApplicationName { get; set; }
		public ApplicationType ApplicationType { get; set; }
	}

	public class UserTokenPolicy
	{
		public string PolicyId { get; set; }
		public UserTokenType TokenType { get; set; }
		public string SecurityPolicyUri { get; set; }
	}

	public class EndpointDescription
	{
		public string EndpointUrl { get; set; }
		public MessageSecurityMode SecurityMode { get; set; }
		public string SecurityPolicyUri { get; set; }
		public UserTokenPolicy[] UserIdentityTokens { get; set; } = new UserTokenPolicy[0];
	}

	public interface IUserIdentity { }

	public class AnonymousIdentity : IUserIdentity { }

	public class UserNameIdentity : IUserIdentity
	{
		public UserNameIdentity(string userName, string password) { UserName = userName; Password = password; }
		public string UserName { get; }
		public string Password { get; }
	}

	public interface ICertificateStore { }

	/// <summary>Certificate store in a folder. With security policy None no certificate is used, so it only keeps its path.</summary>
	public class DirectoryStore : ICertificateStore
	{
		/// <summary>
		/// The body ignores every argument: no folder is read or created and no certificate is
		/// made, unlike the library's DirectoryStore, which keeps and creates the client
		/// certificate there.
		/// </summary>
		public DirectoryStore(string path, bool acceptAllRemoteCertificates = true, bool createLocalCertificateIfNotExist = true) { }
	}

	public class BrowseDescription
	{
		public NodeId NodeId { get; set; }
		public BrowseDirection BrowseDirection { get; set; }
		public NodeId ReferenceTypeId { get; set; }
		public bool IncludeSubtypes { get; set; }
		public uint NodeClassMask { get; set; }
		public uint ResultMask { get; set; }
	}

	public class BrowseRequest
	{
		public uint RequestedMaxReferencesPerNode { get; set; }
		public BrowseDescription[] NodesToBrowse { get; set; }
	}

	public class ReferenceDescription
	{
		public ExpandedNodeId NodeId { get; set; }
		public QualifiedName BrowseName { get; set; }
		public NodeClass NodeClass { get; set; }
	}

	public class BrowseResult
	{
		/// <summary>
		/// StatusCode and ContinuationPoint are read and dropped in BrowseAsync, so references
		/// beyond RequestedMaxReferencesPerNode cannot be fetched with BrowseNext as in the
		/// library.
		/// </summary>
		public ReferenceDescription[] References { get; set; }
	}

	public class BrowseResponse
	{
		public BrowseResult[] Results { get; set; }
	}

	public class ReadValueId
	{
		public NodeId NodeId { get; set; }
		public uint AttributeId { get; set; }
	}

	public class ReadRequest
	{
		public ReadValueId[] NodesToRead { get; set; }
	}

	public class ReadResponse
	{
		public DataValue[] Results { get; set; }
	}

	public class WriteValue
	{
		public NodeId NodeId { get; set; }
		public uint AttributeId { get; set; }
		public DataValue Value { get; set; }
	}

	public class WriteRequest
	{
		public WriteValue[] NodesToWrite { get; set; }
	}

	public class WriteResponse
	{
		public uint[] Results { get; set; }
	}
}
