// Replacement for the Workstation.UaClient package (not served): a session channel over opc.tcp (OPC UA binary,
// UA Secure Conversation with security policy None), with anonymous or user-name sign-in and the Browse, Read and
// Write services. Own code, written from the program's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Workstation.ServiceModel.Ua.Channels
{
	public class UaTcpSessionChannel
	{
		const string PolicyNone = "http://opcfoundation.org/UA/SecurityPolicy#None";
		// Binary encoding ids of the service messages (Part 6, NodeIds.csv).
		internal const uint OpenSecureChannelRequestId = 446, CloseSecureChannelRequestId = 452, ServiceFaultId = 397,
			CreateSessionRequestId = 461, ActivateSessionRequestId = 467, CloseSessionRequestId = 473,
			BrowseRequestId = 527, ReadRequestId = 631, WriteRequestId = 673,
			AnonymousIdentityTokenId = 321, UserNameIdentityTokenId = 324;

		readonly string endpointUrl;
		readonly object sendLock = new object();
		readonly Dictionary<uint, TaskCompletionSource<byte[]>> pending = new Dictionary<uint, TaskCompletionSource<byte[]>>();
		readonly Dictionary<uint, MemoryStream> partial = new Dictionary<uint, MemoryStream>();
		TcpClient tcp;
		NetworkStream stream;
		uint channelId, tokenId, sequenceNumber, requestId, requestHandle;
		uint sendBufferSize = 8192;
		NodeId authenticationToken;

		/// <summary>
		/// The certificate store and logger factory are ignored, and the endpoint is fixed to
		/// security policy None and mode None, so only servers offering an unsecured endpoint can
		/// be reached; the library's channel also supports signed and encrypted policies and uses
		/// the store for its own certificate.
		/// </summary>
		public UaTcpSessionChannel(ApplicationDescription localDescription, ICertificateStore certificateStore, IUserIdentity userIdentity,
			string endpointUrl, object loggerFactory = null)
		{
			LocalDescription = localDescription;
			UserIdentity = userIdentity ?? new AnonymousIdentity();
			this.endpointUrl = endpointUrl;
			RemoteEndpoint = new EndpointDescription { EndpointUrl = endpointUrl, SecurityPolicyUri = PolicyNone, SecurityMode = MessageSecurityMode.None };
		}

		public ApplicationDescription LocalDescription { get; }
		public IUserIdentity UserIdentity { get; }
		public EndpointDescription RemoteEndpoint { get; private set; }
		public List<string> NamespaceUris { get; } = new List<string>();
		public CommunicationState State { get; private set; } = CommunicationState.Created;

		/// <summary>Connects, opens the secure channel, creates and activates the session and reads the namespace table.</summary>
		public async Task OpenAsync(CancellationToken token = default(CancellationToken))
		{
			State = CommunicationState.Opening;
			try
			{
				var uri = new Uri(endpointUrl);
				tcp = new TcpClient();
				await tcp.ConnectAsync(uri.Host, uri.Port == -1 ? 4840 : uri.Port).ConfigureAwait(false);
				stream = tcp.GetStream();
				await Task.Run(() => Handshake(), token).ConfigureAwait(false);
				new Thread(ReceiveLoop) { IsBackground = true, Name = "opc.tcp receive" }.Start();
				await OpenSession().ConfigureAwait(false);
				var ns = await AttributeServiceSet.ReadAsync(this, new ReadRequest { NodesToRead = new[] { new ReadValueId { NodeId = new NodeId(2255), AttributeId = AttributeIds.Value } } }).ConfigureAwait(false);
				NamespaceUris.Clear();
				NamespaceUris.AddRange((ns.Results[0].Value as string[]) ?? new string[0]);
				State = CommunicationState.Opened;
			}
			catch
			{
				State = CommunicationState.Faulted;
				tcp?.Close();
				throw;
			}
		}

		/// <summary>Closes the session and the secure channel, then the connection.</summary>
		public async Task CloseAsync(CancellationToken token = default(CancellationToken))
		{
			if (State != CommunicationState.Opened) { await AbortAsync().ConfigureAwait(false); return; }
			State = CommunicationState.Closing;
			try
			{
				var e = new BinaryEncoder();
				e.Boolean(true); // DeleteSubscriptions
				await Request(CloseSessionRequestId, e).ConfigureAwait(false);
				var c = new BinaryEncoder();
				WriteRequestHeader(c, CloseSecureChannelRequestId);
				lock (sendLock) Send("CLO", c.ToArray(), ++requestId);
			}
			catch (Exception)
			{
				State = CommunicationState.Faulted;
			}
			tcp.Close();
			if (State == CommunicationState.Closing) State = CommunicationState.Closed;
		}

		public Task AbortAsync(CancellationToken token = default(CancellationToken))
		{
			tcp?.Close();
			State = CommunicationState.Closed;
			return Task.CompletedTask;
		}

		/// <summary>
		/// The cancellation token is not used here, nor in CloseAsync, ReadAsync and WriteAsync,
		/// while the library's calls honour it.
		/// </summary>
		public async Task<BrowseResponse> BrowseAsync(BrowseRequest request, CancellationToken token = default(CancellationToken))
		{
			var e = new BinaryEncoder();
			e.NodeId(null); // View: ViewId
			e.DateTime(DateTime.MinValue); //       Timestamp
			e.UInt32(0); //       ViewVersion
			e.UInt32(request.RequestedMaxReferencesPerNode);
			e.Array(request.NodesToBrowse, b =>
			{
				e.NodeId(b.NodeId);
				e.Int32((int)b.BrowseDirection);
				e.NodeId(b.ReferenceTypeId);
				e.Boolean(b.IncludeSubtypes);
				e.UInt32(b.NodeClassMask);
				e.UInt32(b.ResultMask);
			});
			BinaryDecoder d = await Request(BrowseRequestId, e).ConfigureAwait(false);
			return new BrowseResponse
			{
				Results = d.Array(() =>
				{
					d.UInt32(); d.ByteString(); // StatusCode, ContinuationPoint
					return new BrowseResult
					{
						References = d.Array(() =>
						{
							d.NodeId(); d.Boolean(); // ReferenceTypeId, IsForward
							var r = new ReferenceDescription { NodeId = d.ExpandedNodeId(), BrowseName = d.QualifiedName() };
							d.LocalizedText(); // DisplayName
							r.NodeClass = (NodeClass)d.Int32();
							d.ExpandedNodeId(); // TypeDefinition
							return r;
						})
					};
				})
			};
		}

		// --- handshake and session --------------------------------------------------------------------------

		/// <summary>Hello/Acknowledge, then OpenSecureChannel (Issue, security None), read synchronously.</summary>
		void Handshake()
		{
			var h = new BinaryEncoder();
			h.UInt32(0); h.UInt32(65536); h.UInt32(65536); h.UInt32(0); h.UInt32(0);
			h.String(endpointUrl);
			WriteFrame("HEL", h.ToArray());
			string type = ReadFrame(out byte[] body);
			var d = new BinaryDecoder(body);
			if (type != "ACK") throw Error(type, d);
			d.UInt32();
			uint receiveBufferSize = d.UInt32(); // the server's receive buffer limits what we send
			sendBufferSize = Math.Min(receiveBufferSize, 65536);

			var o = new BinaryEncoder();
			WriteRequestHeader(o, OpenSecureChannelRequestId);
			o.UInt32(0); // ClientProtocolVersion
			o.Int32(0); // RequestType Issue
			o.Int32((int)MessageSecurityMode.None);
			o.ByteString(null); // ClientNonce
			// The security token is never renewed in this stub, so the channel lasts only as long
			// as the lifetime the server grants; the library renews it before it runs out.
			o.UInt32(3600000); // RequestedLifetime
			Send("OPN", o.ToArray(), ++requestId);
			type = ReadFrame(out body);
			d = new BinaryDecoder(body);
			if (type != "OPN") throw Error(type, d);
			d.UInt32(); d.String(); d.ByteString(); d.ByteString(); // channel id, policy, certificates
			d.UInt32(); d.UInt32(); // sequence header
			d.NodeId();
			ReadResponseHeader(d);
			d.UInt32(); // ServerProtocolVersion
			channelId = d.UInt32();
			tokenId = d.UInt32();
		}

		async Task OpenSession()
		{
			var e = new BinaryEncoder();
			e.String(LocalDescription?.ApplicationUri);
			e.String(null); // ProductUri
			e.LocalizedText(LocalDescription?.ApplicationName);
			e.Int32((int)(LocalDescription?.ApplicationType ?? ApplicationType.Client));
			e.String(null); e.String(null); e.Int32(-1); // GatewayServerUri, DiscoveryProfileUri, DiscoveryUrls
			e.String(null); // ServerUri
			e.String(endpointUrl);
			e.String(LocalDescription?.ApplicationName); // SessionName
			byte[] nonce = new byte[32];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
			e.ByteString(nonce);
			e.ByteString(null); // ClientCertificate
			e.Double(120000); // RequestedSessionTimeout
			e.UInt32(0); // MaxResponseMessageSize
			BinaryDecoder d = await Request(CreateSessionRequestId, e).ConfigureAwait(false);
			d.NodeId(); // SessionId
			NodeId authToken = d.NodeId();
			d.Double();
			byte[] serverNonce = d.ByteString();
			byte[] serverCertificate = d.ByteString();
			EndpointDescription[] endpoints = d.Array(() => ReadEndpoint(d));
			RemoteEndpoint = endpoints?.FirstOrDefault(p => p.SecurityPolicyUri == PolicyNone && p.SecurityMode == MessageSecurityMode.None) ?? RemoteEndpoint;
			authenticationToken = authToken;

			var a = new BinaryEncoder();
			a.String(null); a.ByteString(null); // ClientSignature
			a.Int32(0); // ClientSoftwareCertificates
			a.Int32(0); // LocaleIds
			WriteIdentityToken(a, serverNonce, serverCertificate);
			a.String(null); a.ByteString(null); // UserTokenSignature
			await Request(ActivateSessionRequestId, a).ConfigureAwait(false);
		}

		/// <summary>Anonymous or user-name token for the endpoint's matching policy. A password is sent plain when the
		/// policy has no security, otherwise RSA-OAEP encrypted with the server certificate (Part 4, 7.36.2.2).</summary>
		void WriteIdentityToken(BinaryEncoder a, byte[] serverNonce, byte[] serverCertificate)
		{
			// Any identity that is not a UserNameIdentity is sent as anonymous, while the library
			// also signs in with certificate and issued identities.
			UserTokenType type = UserIdentity is UserNameIdentity ? UserTokenType.UserName : UserTokenType.Anonymous;
			UserTokenPolicy policy = RemoteEndpoint.UserIdentityTokens.FirstOrDefault(p => p.TokenType == type);
			if (policy == null) throw new ServiceResultException(0x80200000, "The server offers no " + type + " sign-in.");
			var t = new BinaryEncoder();
			t.String(policy.PolicyId);
			if (UserIdentity is UserNameIdentity u)
			{
				byte[] password = Encoding.UTF8.GetBytes(u.Password ?? "");
				string algorithm = null;
				string tokenPolicy = string.IsNullOrEmpty(policy.SecurityPolicyUri) ? RemoteEndpoint.SecurityPolicyUri : policy.SecurityPolicyUri;
				if (tokenPolicy != PolicyNone)
				{
					var secret = new BinaryEncoder();
					secret.UInt32((uint)(password.Length + (serverNonce?.Length ?? 0)));
					secret.Bytes(password);
					secret.Bytes(serverNonce ?? new byte[0]);
					using (RSA rsa = new X509Certificate2(serverCertificate).GetRSAPublicKey())
						password = rsa.Encrypt(secret.ToArray(), RSAEncryptionPadding.OaepSHA1);
					algorithm = "http://www.w3.org/2001/04/xmlenc#rsa-oaep";
				}
				t.String(u.UserName);
				t.ByteString(password);
				t.String(algorithm);
				a.ExtensionObject(UserNameIdentityTokenId, t.ToArray());
			}
			else a.ExtensionObject(AnonymousIdentityTokenId, t.ToArray());
		}

		static EndpointDescription ReadEndpoint(BinaryDecoder d)
		{
			var ep = new EndpointDescription { EndpointUrl = d.String() };
			d.String(); d.String(); d.LocalizedText(); d.Int32(); d.String(); d.String(); d.Array(d.String); // Server
			d.ByteString(); // ServerCertificate
			ep.SecurityMode = (MessageSecurityMode)d.Int32();
			ep.SecurityPolicyUri = d.String();
			ep.UserIdentityTokens = d.Array(() =>
			{
				var p = new UserTokenPolicy { PolicyId = d.String(), TokenType = (UserTokenType)d.Int32() };
				d.String(); d.String(); // IssuedTokenType, IssuerEndpointUrl
				p.SecurityPolicyUri = d.String();
				return p;
			}) ?? new UserTokenPolicy[0];
			d.String(); d.Byte(); // TransportProfileUri, SecurityLevel
			return ep;
		}

		// --- messages -----------------------------------------------------------------------------------------

		void WriteRequestHeader(BinaryEncoder e, uint typeId)
		{
			e.NodeId(new NodeId(typeId));
			e.NodeId(authenticationToken);
			e.DateTime(DateTime.UtcNow);
			e.UInt32(++requestHandle);
			e.UInt32(0); // ReturnDiagnostics
			e.String(null); // AuditEntryId
			e.UInt32(10000); // TimeoutHint
			e.ExtensionObject(0, null); // AdditionalHeader
		}

		static void ReadResponseHeader(BinaryDecoder d)
		{
			d.DateTime();
			d.UInt32(); // RequestHandle
			uint result = d.UInt32();
			d.DiagnosticInfo();
			d.Array(d.String);
			d.ExtensionObject(out _);
			if ((result & 0x80000000) != 0) throw new ServiceResultException(result);
		}

		/// <summary>Sends one service request (its fields already in body) and returns a decoder placed after the
		/// response header. The request is on the wire when this returns its task, so requests keep their order.</summary>
		internal async Task<BinaryDecoder> Request(uint typeId, BinaryEncoder body)
		{
			var e = new BinaryEncoder();
			var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (sendLock)
			{
				WriteRequestHeader(e, typeId);
				e.Bytes(body.ToArray());
				uint id = ++requestId;
				lock (pending) pending[id] = tcs;
				Send("MSG", e.ToArray(), id);
			}
			var d = new BinaryDecoder(await tcs.Task.ConfigureAwait(false));
			NodeId responseType = d.NodeId();
			ReadResponseHeader(d);
			if (responseType.Identifier is uint t && t == ServiceFaultId) throw new ServiceResultException(0x80010000);
			return d;
		}

		/// <summary>Sends a message in chunks that fit the server's receive buffer.</summary>
		void Send(string type, byte[] body, uint id)
		{
			int header = type == "OPN" ? 8 + 4 + 4 + PolicyNone.Length + 4 + 4 + 8 : 8 + 4 + 4 + 8;
			int max = (int)sendBufferSize - header;
			for (int off = 0; off == 0 || off < body.Length; off += max)
			{
				int n = Math.Min(max, body.Length - off);
				var e = new BinaryEncoder();
				e.UInt32(channelId);
				if (type == "OPN") { e.String(PolicyNone); e.ByteString(null); e.ByteString(null); }
				else e.UInt32(tokenId);
				e.UInt32(++sequenceNumber);
				e.UInt32(id);
				e.Bytes(body.Skip(off).Take(n).ToArray());
				WriteFrame(type + (off + n < body.Length ? "C" : "F"), e.ToArray());
			}
		}

		void WriteFrame(string type, byte[] body)
		{
			byte[] frame = new byte[8 + body.Length];
			Encoding.ASCII.GetBytes(type.Length == 3 ? type + "F" : type, 0, 4, frame, 0);
			BitConverter.GetBytes((uint)frame.Length).CopyTo(frame, 4);
			body.CopyTo(frame, 8);
			stream.Write(frame, 0, frame.Length);
		}

		/// <summary>Reads one frame; returns its type with the chunk letter ("MSGF") and its body after the size.</summary>
		string ReadFrame(out byte[] body)
		{
			byte[] head = ReadExactly(8);
			body = ReadExactly((int)BitConverter.ToUInt32(head, 4) - 8);
			string type = Encoding.ASCII.GetString(head, 0, 4);
			return type.EndsWith("F") && type != "MSGF" ? type.Substring(0, 3) : type;
		}

		byte[] ReadExactly(int n)
		{
			byte[] b = new byte[n];
			for (int got = 0; got < n;)
			{
				int k = stream.Read(b, got, n - got);
				if (k <= 0) throw new IOException("Connection closed by the server.");
				got += k;
			}
			return b;
		}

		static Exception Error(string type, BinaryDecoder d)
		{
			if (type != "ERR") return new IOException("Unexpected message " + type);
			uint code = d.UInt32();
			return new ServiceResultException(code, d.String());
		}

		/// <summary>Collects the chunks of each response and hands the whole body to the waiting request.</summary>
		void ReceiveLoop()
		{
			try
			{
				while (true)
				{
					string type = ReadFrame(out byte[] body);
					if (type == "ERR") throw Error(type, new BinaryDecoder(body));
					if (!type.StartsWith("MSG")) continue;
					var d = new BinaryDecoder(body);
					d.UInt32(); d.UInt32(); d.UInt32(); // channel id, token id, sequence number
					uint id = d.UInt32();
					if (!partial.TryGetValue(id, out MemoryStream ms)) partial[id] = ms = new MemoryStream();
					ms.Write(body, 16, body.Length - 16);
					if (type == "MSGC") continue;
					partial.Remove(id);
					TaskCompletionSource<byte[]> tcs;
					lock (pending) { if (!pending.TryGetValue(id, out tcs)) continue; pending.Remove(id); }
					if (type == "MSGA")
					{
						var a = new BinaryDecoder(ms.ToArray());
						tcs.SetException(new ServiceResultException(a.UInt32(), a.String()));
					}
					else tcs.SetResult(ms.ToArray());
				}
			}
			catch (Exception ex)
			{
				if (State != CommunicationState.Closing && State != CommunicationState.Closed) State = CommunicationState.Faulted;
				lock (pending)
				{
					foreach (var tcs in pending.Values) tcs.TrySetException(ex);
					pending.Clear();
				}
			}
		}
	}
}

namespace Workstation.ServiceModel.Ua
{
	using Workstation.ServiceModel.Ua.Channels;

	/// <summary>The Read and Write services.</summary>
	public static class AttributeServiceSet
	{
		public static async Task<ReadResponse> ReadAsync(this UaTcpSessionChannel channel, ReadRequest request, CancellationToken token = default(CancellationToken))
		{
			// This ReadRequest has no MaxAge or TimestampsToReturn, so each read asks for MaxAge 0
			// and source timestamps, and IndexRange and DataEncoding are always empty; the
			// library's request types carry all of these.
			var e = new BinaryEncoder();
			e.Double(0); // MaxAge
			e.Int32(0); // TimestampsToReturn Source
			e.Array(request.NodesToRead, r =>
			{
				e.NodeId(r.NodeId);
				e.UInt32(r.AttributeId);
				e.String(null); // IndexRange
				e.UInt16(0); e.String(null); // DataEncoding
			});
			BinaryDecoder d = await channel.Request(UaTcpSessionChannel.ReadRequestId, e).ConfigureAwait(false);
			return new ReadResponse { Results = d.Array(d.DataValue) };
		}

		public static async Task<WriteResponse> WriteAsync(this UaTcpSessionChannel channel, WriteRequest request, CancellationToken token = default(CancellationToken))
		{
			var e = new BinaryEncoder();
			// This WriteValue has no IndexRange, so a write always replaces the whole value,
			// unlike the library's WriteValue.
			e.Array(request.NodesToWrite, w =>
			{
				e.NodeId(w.NodeId);
				e.UInt32(w.AttributeId);
				e.String(null); // IndexRange
				e.DataValue(w.Value);
			});
			BinaryDecoder d = await channel.Request(UaTcpSessionChannel.WriteRequestId, e).ConfigureAwait(false);
			return new WriteResponse { Results = d.Array(d.UInt32) };
		}
	}
}
