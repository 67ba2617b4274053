/*
 * Connects the scanner to either an OPC UA server or a classic OPC DA server, chosen by the text
 * of OPCserver, and exchanges named values with it. connect() sets OPClevel to 2 for UA or 1 for
 * DA; writeItem, writeArray, readItem and disconnect all branch on that level, so connect must run
 * first, and at level 0 writes do nothing. Both connect paths browse the server tree into a name
 * list (UAitems or daItems), which the read and write methods search by name. After connecting,
 * init writes a fixed set of start values; disconnect writes the stop values and closes the link.
 * The channel, the subscription and the last request objects are static, so all instances share
 * them.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Scanner;
using Workstation.ServiceModel.Ua;
using Workstation.ServiceModel.Ua.Channels;
using Opc.Da;
using OpcCom;
using Item = Opc.Da.Item;

namespace Scanner {
	class OPC_Client {

		/// <summary>
		/// Subscription created by connectDA; writeItem and readItem pass it to writeDA and readDA,
		/// and because it is static a second DA connect replaces it for every instance.
		/// </summary>
		private static Opc.Da.Subscription daSubscription;
		/// <summary>
		/// Session channel opened by connectUA and used by every UA read and write and by
		/// disconnect; it is null until connectUA has run.
		/// </summary>
		private static UaTcpSessionChannel channel;
		/// <summary>
		/// Last write request built by writeUA or writeUAArray; WriteA and WriteAsync resend
		/// whatever it holds.
		/// </summary>
		private static WriteRequest wre;
		/// <summary>
		/// Last read request built by readUA.
		/// </summary>
		private static ReadRequest rre;
		/// <summary>
		/// The prefix selects the protocol in connect: text starting with opc.tcp: is an endpoint
		/// URL for the UA path, and any other text is the registered DA server name that connectDA
		/// looks for.
		/// </summary>
		public string OPCserver = "opc.tcp://localhost:34246";
		/// <summary>
		/// OPC UA server program that connectUA starts first and disconnect() kills (setting; empty: start none).
		/// </summary>
		public string OPCprogram = "";
		/// <summary>
		/// One browsed UA variable: the dotted name built from its browse path under the fixed
		/// prefix, and the node id that the read and write methods resolve against the channel's
		/// namespace table.
		/// </summary>
		public struct UAItem {
			public string Name;
			public ExpandedNodeId NodeId;
		}
		Opc.Da.Server daServer = null;
		public bool debug = false;
		/// <summary>
		/// Only the value 5 is tested, in init, where it selects the start text written to the
		/// control item.
		/// </summary>
		public int Mode = 0;
		/// <summary>
		/// 0 means not connected or failed, 1 the DA path and 2 the UA path; connectUA's error
		/// handlers reset it to 0 after connect has already set 2.
		/// </summary>
		public int OPClevel = 0;
		/// <summary>
		/// This field and the five OPC_ string fields after it are filled only by keep, from values
		/// that readItem reads.
		/// </summary>
		public string OPC_Command = "";
		public string OPC_Meas = "";
		public string OPC_MName = "";
		public string OPC_MPC = "";
		public string OPC_SName = "";
		public string OPC_SDesc = "";
		public int OPC_Status = 0;
		/// <summary>
		/// Product names and product codes that init writes as arrays; writeArray acts only on the
		/// UA path, so on the DA path init does not send them.
		/// </summary>
		public string[] Products = null;
		public string[] PCs = null;
		/// <summary>
		/// Handle of the server program started by connectUA; disconnect kills it when OPCprogram
		/// is set.
		/// </summary>
		private System.Diagnostics.Process pp = new System.Diagnostics.Process();
		/// <summary>
		/// Filled by connectUA's browse; entries are only appended, and lookups stop at the first
		/// matching name, so entries from an earlier browse take precedence.
		/// </summary>
		public List<UAItem> UAitems = new List<UAItem>();
		/// <summary>
		/// Filled by connectDA's browse, then matched by index to the AddItems results to receive
		/// server handles; readDA walks it in list order.
		/// </summary>
		public List<Item> daItems = new List<Item>();

		public OPC_Client() {

		}

		/// <summary>
		/// opc.tcp: URLs go to the UA path, which returns 0 at once because connectUA is async
		/// void; any other text goes to the DA path, whose 0 or -1 is returned.
		/// </summary>
		public int connect() {
			if (OPCserver.StartsWith("opc.tcp:")) {
				OPClevel = 2;
				connectUA();
				return 0;
			}
			else if (OPCserver.StartsWith("OpusOPCSvr")) {
				OPClevel = 1;
				return connectDA();
			}
			else {
				OPClevel = 1;
				return connectDA();
			}
		}

		/// <summary>
		/// async void, so connect() sets OPClevel to 2 and returns 0 before the session is open or
		/// the browse has run. Failures inside, also before the first await, reset OPClevel to 0.
		/// </summary>
		public async void connectUA() {

			try {
				// An empty OPCprogram skips starting a server process.
				if (OPCprogram != "") {
					System.Diagnostics.ProcessStartInfo theProcess = new System.Diagnostics.ProcessStartInfo(OPCprogram);
					theProcess.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
					theProcess.CreateNoWindow = true;

					pp = System.Diagnostics.Process.Start(theProcess);
					// No await has run yet, so this 10-second sleep blocks the thread that called
					// connect().
					System.Threading.Thread.Sleep(10000);
				}
				// The application URI joins the local host name with a fixed suffix, and the
				// session uses an anonymous identity.
				var appDescription = new ApplicationDescription
				{
					ApplicationName = "BlueScan",
					ApplicationUri = "urn:" + System.Net.Dns.GetHostName() + ":BlueScan",
					ApplicationType = ApplicationType.Client
				};
				var certificateStore = new DirectoryStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Workstation.ConsoleApp", "pki"), true, true);
				var userIdentity = new AnonymousIdentity();
				channel = new UaTcpSessionChannel(
					appDescription,
					certificateStore: null,
					userIdentity: userIdentity,
					OPCserver,
					loggerFactory: null);

				// If opening fails, the message is shown and the method returns with OPClevel 0,
				// before any browse and without calling init.
				try {
					await channel.OpenAsync();

				}
				catch (Exception cc) {
					Exception m = cc;
					MessageBox.Show(m.Message);
					OPClevel = 0;
					return;
				}
				//Read all variables and all folder variables from the server

				var browseRequest = new BrowseRequest
				{
					NodesToBrowse = new BrowseDescription[]  {
						new BrowseDescription
						{
							// The first browse starts at the node with numeric id 85 and asks for
							// at most 10 references; the requests for deeper levels leave that
							// limit unset.
							NodeId = new NodeId(85),
							IncludeSubtypes = true,
						}
					},
					RequestedMaxReferencesPerNode = 10
				};

				BrowseResponse browseResponse = await channel.BrowseAsync(browseRequest, default(System.Threading.CancellationToken));
				// A null References array counts as empty, so a node with no children ends its
				// branch.
				ReferenceDescription[] references = browseResponse.Results[0].References ?? new ReferenceDescription[] { };
				// Each first-level node is browsed forward along reference type i=33 for
				// variables, objects and methods; levels 3 to 5 repeat the same request shape.
				foreach (var nd in references)  //level 1
				{

					browseRequest = new BrowseRequest
					{
						NodesToBrowse = new BrowseDescription[]  {
						new BrowseDescription
						{
							NodeId = ExpandedNodeId.ToNodeId(nd.NodeId, channel.NamespaceUris),
							BrowseDirection = BrowseDirection.Forward,
							ReferenceTypeId = NodeId.Parse("i=33"),
							NodeClassMask = (uint) (NodeClass.Variable | NodeClass.Object | NodeClass.Method),
							IncludeSubtypes = true,
							ResultMask = (uint) BrowseResultMask.All
						}
						}
					};
					browseResponse = await channel.BrowseAsync(browseRequest, default(System.Threading.CancellationToken));
					ReferenceDescription[] reference2 = browseResponse.Results[0].References ?? new ReferenceDescription[] { };

					foreach (var nd2 in reference2) // level 2
					{
						Console.WriteLine("    + {0}: {1}, {2}", nd2.BrowseName, nd2.BrowseName, nd2.BrowseName.ToString().StartsWith("1,"));
						// Only level-2 references whose BrowseName text starts with "1:" are
						// followed; all others are skipped along with everything below them.
						if (nd2.BrowseName.ToString().StartsWith("1:"))
                        {
							if (debug) Console.WriteLine("    + {0}: {1}, {2}", nd2.NodeId, nd2.BrowseName, nd2.NodeClass);

							UAItem item = new UAItem();
							item.Name = "BlueScan." + nd2.BrowseName.Name;
							item.NodeId = nd2.NodeId;
							// Only Variable nodes are stored, but objects are still browsed
							// further, so a level-2 object Sample holding a level-3 variable Name
							// gives the entry ending in .Sample.Name that init writes to.
							if (nd2.NodeClass == NodeClass.Variable) UAitems.Add(item);

							browseRequest = new BrowseRequest
							{
								NodesToBrowse = new BrowseDescription[]  {
							new BrowseDescription
							{
								NodeId = ExpandedNodeId.ToNodeId(nd2.NodeId, channel.NamespaceUris),
								BrowseDirection = BrowseDirection.Forward,
								ReferenceTypeId = NodeId.Parse("i=33"),
								NodeClassMask = (uint) (NodeClass.Variable | NodeClass.Object | NodeClass.Method),
								IncludeSubtypes = true,
								ResultMask = (uint) BrowseResultMask.All
							}
								}
							};
							browseResponse = await channel.BrowseAsync(browseRequest, default(System.Threading.CancellationToken));
							ReferenceDescription[] reference3 = browseResponse.Results[0].References ?? new ReferenceDescription[] { };

							foreach (var nd3 in reference3)//level 3
							{
								if (debug) Console.WriteLine("      + {0}: {1}, {2}", nd3.NodeId, nd3.BrowseName, nd3.NodeClass);
								UAItem item2 = new UAItem();
								// The name joins the browse names from level 2 downward; the
								// level-1 name is never part of it.
								item2.Name = "BlueScan." + nd2.BrowseName.Name + "." + nd3.BrowseName.Name;
								item2.NodeId = nd3.NodeId;
								if (nd3.NodeClass == NodeClass.Variable) UAitems.Add(item2);

								browseRequest = new BrowseRequest
								{
									NodesToBrowse = new BrowseDescription[]  {
								new BrowseDescription
								{
									NodeId = ExpandedNodeId.ToNodeId(nd3.NodeId, channel.NamespaceUris),
									BrowseDirection = BrowseDirection.Forward,
									ReferenceTypeId = NodeId.Parse("i=33"),
									NodeClassMask = (uint) (NodeClass.Variable | NodeClass.Object | NodeClass.Method),
									IncludeSubtypes = true,
									ResultMask = (uint) BrowseResultMask.All
								}
									}
								};
								browseResponse = await channel.BrowseAsync(browseRequest, default(System.Threading.CancellationToken));
								ReferenceDescription[] reference4 = browseResponse.Results[0].References ?? new ReferenceDescription[] { };
								foreach (var nd4 in reference4) //level 4
								{
									if (debug) Console.WriteLine("      + {0}: {1}, {2}", nd4.NodeId, nd4.BrowseName, nd4.NodeClass);

									UAItem item3 = new UAItem();
									item3.Name = "BlueScan." + nd2.BrowseName.Name + "." + nd3.BrowseName.Name + "." + nd4.BrowseName.Name;
									item3.NodeId = nd4.NodeId;
									if (nd4.NodeClass == NodeClass.Variable) UAitems.Add(item3);

									browseRequest = new BrowseRequest
									{
										NodesToBrowse = new BrowseDescription[]  {
									new BrowseDescription
									{
										NodeId = ExpandedNodeId.ToNodeId(nd4.NodeId, channel.NamespaceUris),
										BrowseDirection = BrowseDirection.Forward,
										ReferenceTypeId = NodeId.Parse("i=33"),
										NodeClassMask = (uint) (NodeClass.Variable | NodeClass.Object | NodeClass.Method),
										IncludeSubtypes = true,
										ResultMask = (uint) BrowseResultMask.All
									}
										}
									};
									browseResponse = await channel.BrowseAsync(browseRequest, default(System.Threading.CancellationToken));
									ReferenceDescription[] reference5 = browseResponse.Results[0].References ?? new ReferenceDescription[] { };
									// Level 5 is the deepest level browsed; children of level-5
									// nodes are not visited.
									foreach (var nd5 in reference5) //level 5
									{
										if (debug) Console.WriteLine("      + {0}: {1}, {2}", nd5.NodeId, nd5.BrowseName, nd5.NodeClass);

										UAItem item4 = new UAItem();
										item4.Name = "BlueScan." + nd2.BrowseName.Name + "." + nd3.BrowseName.Name + "." + nd4.BrowseName.Name + "." + nd5.BrowseName.Name;
										item4.NodeId = nd5.NodeId;
										if (nd5.NodeClass == NodeClass.Variable) UAitems.Add(item4);

									} //end level 5
								} //end level 4
							} //end level 3
						}
					} //end level 2
				} //end level 1

			}
			catch (Workstation.ServiceModel.Ua.ServiceResultException ex) {
				// Only this HResult gets the certificate message; every ServiceResultException
				// resets OPClevel and starts aborting the channel without awaiting it.
				if (ex.HResult == unchecked((int)0x80220000)) {
					MessageBox.Show("Error connecting to endpoint. Did the server reject our certificate?");
				}
				OPClevel = 0;
				channel.AbortAsync();
				return;
			}
			catch (Exception cc) {
				Exception m = cc;
				MessageBox.Show(m.Message);
				OPClevel = 0;
				return;
			}
			// Reached only when the open and the whole browse succeed, so init runs against a
			// filled UAitems list.
			init();
		}

		/// <summary>
		/// Starts opening the given channel without awaiting it and returns the channel; a
		/// ServiceResultException thrown by the call shows the certificate message for that status,
		/// aborts the channel and is rethrown.
		/// </summary>
		private UaTcpSessionChannel TestA(UaTcpSessionChannel channel) {
			try {
				channel.OpenAsync();

			}
			catch (Workstation.ServiceModel.Ua.ServiceResultException ex) {
				if (ex.HResult == unchecked((int)0x80220000)) {
					MessageBox.Show("Error connecting to endpoint. Did the server reject our certificate?");
				}
				channel.AbortAsync();
				throw;
			}
			return channel;
		}
		/// <summary>
		/// Opens the static channel and reports progress in message boxes with the endpoint URL
		/// and, once open, the security policy, mode and identity; on a ServiceResultException it
		/// aborts and rethrows. It reads RemoteEndpoint before opening, so channel must already be
		/// set.
		/// </summary>
		static async Task<UaTcpSessionChannel> TestAsync() {
			try {
				MessageBox.Show("  " + 3.ToString());
				MessageBox.Show($"  Opening channel with endpoint '{channel.RemoteEndpoint.EndpointUrl}'.");
				await channel.OpenAsync();
				MessageBox.Show("  " + 33.ToString());
				MessageBox.Show($"  Opened channel with endpoint '{channel.RemoteEndpoint.EndpointUrl}'.\n SecurityPolicyUri: '{channel.RemoteEndpoint.SecurityPolicyUri}'.\n" +
					$"  SecurityMode: '{channel.RemoteEndpoint.SecurityMode}'.\n" +
					$"  UserIdentity: '{channel.UserIdentity}'.");
			}
			catch (Workstation.ServiceModel.Ua.ServiceResultException ex) {
				if (ex.HResult == unchecked((int)0x80220000)) {
					MessageBox.Show("Error connecting to endpoint. Did the server reject our certificate?");
				}
				MessageBox.Show("  " + 4.ToString());
				await channel.AbortAsync();
				throw;

			}
			return channel;
		}

		/// <summary>
		/// Returns -1 when the name is not among the registered DA 2.0 servers or when any step up
		/// to activating the subscription throws; otherwise it returns 0, even if the later
		/// name-specific test reads fail.
		/// </summary>
		public int connectDA() {
			try {
				OpcCom.ServerEnumerator daEnumerator = new OpcCom.ServerEnumerator();
				Opc.Server[] serversDA10 = daEnumerator.GetAvailableServers(Opc.Specification.COM_DA_10);
				Opc.Server[] serversDA20 = daEnumerator.GetAvailableServers(Opc.Specification.COM_DA_20);
				string slist = "Available OPC DA 2.0 Servers:\n\n";
				// ii holds the index of the exact name match in the DA 2.0 list, or -1 if there is
				// none; the numbered list built alongside is shown in the error message.
				int ii = -1;

				for (int i = 0; i < serversDA20.Length; i++) {
					slist += (i + 1).ToString() + "\t" + serversDA20[i].Name + "\n";
					if (serversDA20[i].Name == OPCserver) ii = i;
				}
				if (ii < 0) {
					MessageBox.Show("OPC DA Server for BlueScan (" + OPCserver + ") not registered on this PC.\n\n" + slist + "\nPlease install BlueScan OPC Server.");
					return -1;
				}

				// The URL is built from the registered name and always points at the local
				// machine.
				Opc.URL serverURL = new Opc.URL("opcda://localhost/" + OPCserver);
				OpcCom.Factory fact = new OpcCom.Factory();
				daServer = new Opc.Da.Server(fact, serverURL);
				daServer.Connect();
				Opc.ItemIdentifier itemPath = new Opc.ItemIdentifier();

				Opc.Da.BrowseFilters filters = new Opc.Da.BrowseFilters();
				filters.BrowseFilter = Opc.Da.browseFilter.all;
				Opc.Da.BrowsePosition position;

				Opc.Da.BrowseElement[] elements;


				// An empty ItemIdentifier browses from the root.
				elements = daServer.Browse(itemPath, filters, out position);
				Opc.Da.Item item = null;

				// Walks up to seven levels: at levels 1 to 6, an element without children is added
				// as an item and printed with its 1-based path, e.g. "2.3 Name" for the third
				// child of the second root element; at level 7 every element is added, with or
				// without children, and nothing is printed.
				for (int i = 0; i < elements.Length; ++i)
				{
					if (elements[i].HasChildren) {
						itemPath = new Opc.ItemIdentifier(elements[i].ItemName);

						Opc.Da.BrowseElement[] elements2 = daServer.Browse(itemPath, filters, out position);
						for (int ii2 = 0; ii2 < elements2.Length; ++ii2) {
							if (elements2[ii2].HasChildren) {
								itemPath = new Opc.ItemIdentifier(elements2[ii2].ItemName);

								Opc.Da.BrowseElement[] elements3 = daServer.Browse(itemPath, filters, out position);
								for (int ii3 = 0; ii3 < elements3.Length; ++ii3) {
									if (elements3[ii3].HasChildren) {
										itemPath = new Opc.ItemIdentifier(elements3[ii3].ItemName);

										Opc.Da.BrowseElement[] elements4 = daServer.Browse(itemPath, filters, out position);
										for (int ii4 = 0; ii4 < elements4.Length; ++ii4) {
											if (elements4[ii4].HasChildren) {
												itemPath = new Opc.ItemIdentifier(elements4[ii4].ItemName);

												Opc.Da.BrowseElement[] elements5 = daServer.Browse(itemPath, filters, out position);
												for (int ii5 = 0; ii5 < elements5.Length; ++ii5) {
													if (elements5[ii5].HasChildren) {
														itemPath = new Opc.ItemIdentifier(elements5[ii5].ItemName);
														Opc.Da.BrowseElement[] elements6 = daServer.Browse(itemPath, filters, out position);
														for (int ii6 = 0; ii6 < elements6.Length; ++ii6) {
															if (elements6[ii6].HasChildren) {
																itemPath = new Opc.ItemIdentifier(elements6[ii6].ItemName);
																Opc.Da.BrowseElement[] elements7 = daServer.Browse(itemPath, filters, out position);
																for (int ii7 = 0; ii7 < elements7.Length; ++ii7) {
																	item = new Opc.Da.Item();
																	item.ItemName = elements7[ii7].ItemName.ToString();
																	item.Active = true;
																	item.ActiveSpecified = true;
																	daItems.Add(item);

																}
															}
															else {
																item = new Opc.Da.Item();
																item.ItemName = elements6[ii6].ItemName.ToString();
																Console.Out.WriteLine((i + 1).ToString() + "." + (ii2 + 1).ToString() + "."
																				+ (ii3 + 1).ToString() + "." + (ii4 + 1).ToString() + "."
																				+ (ii5 + 1).ToString() + "." + (ii6 + 1).ToString()
																				+ " " + item.ItemName + " ");
																item.Active = true;
																item.ActiveSpecified = true;
																daItems.Add(item);

															}
														}
													}
													else {
														item = new Opc.Da.Item();
														item.ItemName = elements5[ii5].ItemName.ToString();
														Console.Out.WriteLine((i + 1).ToString() + "." + (ii2 + 1).ToString()
																		+ "." + (ii3 + 1).ToString() + "." + (ii4 + 1).ToString()
																		+ "." + (ii5 + 1).ToString() + " " + item.ItemName + " ");
														item.Active = true;
														item.ActiveSpecified = true;
														daItems.Add(item);

													}
												}
											}
											else {
												item = new Opc.Da.Item();
												item.ItemName = elements4[ii4].ItemName.ToString();
												Console.Out.WriteLine((i + 1).ToString() + "." + (ii2 + 1).ToString() + "."
																+ (ii3 + 1).ToString() + "." + (ii4 + 1).ToString() + " "
																+ item.ItemName + " ");
												item.Active = true;
												item.ActiveSpecified = true;
												daItems.Add(item);
											}
										}
									}
									else {
										item = new Opc.Da.Item();
										item.ItemName = elements3[ii3].ItemName.ToString();
										Console.Out.WriteLine((i + 1).ToString() + "." + (ii2 + 1).ToString() + "."
															+ (ii3 + 1).ToString() + " " + item.ItemName + " ");
										item.Active = true;
										item.ActiveSpecified = true;
										daItems.Add(item);

									}
								}
							}
							else {
								item = new Opc.Da.Item();
								item.ItemName = elements2[ii2].ItemName.ToString();
								Console.Out.WriteLine((i + 1).ToString() + "." + (ii2 + 1).ToString() + " " + item.ItemName + " ");
								item.Active = true;
								item.ActiveSpecified = true;
								daItems.Add(item);

							}

						}
					}
					else {
						item = new Opc.Da.Item();
						item.ItemName = elements[i].ItemName.ToString();
						Console.Out.WriteLine((i + 1).ToString() + " " + item.ItemName + " ");
						item.Active = true;
						item.ActiveSpecified = true;
						daItems.Add(item);

					}

				}
				Opc.Da.SubscriptionState stateSubscription = new Opc.Da.SubscriptionState();
				stateSubscription.Active = true;
				// 40 ms update rate, with a deadband of 0 so that every change is reported.
				stateSubscription.UpdateRate = 40;
				stateSubscription.Deadband = 0.0f;

				// Each connect subscribes on its own server, so the DataChanged handler is attached once
				// per subscription.
				daSubscription = (Opc.Da.Subscription)daServer.CreateSubscription(stateSubscription);
				daSubscription.DataChanged += new Opc.Da.DataChangedEventHandler(OnTransactionCompleted);

				// Copies each server handle by index, which requires the results to come back in
				// the same count and order as daItems; readDA later passes these items, with their
				// handles, to Read.
				Opc.Da.ItemResult[] results = daSubscription.AddItems(daItems.ToArray());
				for (int i = 0; i < results.Length; i++) {
					daItems[i].ServerHandle = results[i].ServerHandle;
				}
				daSubscription.State.Active = true;

			}
			catch (Exception eu) {
				MessageBox.Show(eu.Message.ToString() + "\n" + eu.StackTrace.ToString());
				return -1;
			}
			// For the two prefixes below, a test read replaces init; the second prefix also writes
			// to the fourth browsed item, which needs at least four items. Any failure there is
			// swallowed.
			if (OPCserver.StartsWith("OpusOPCSvr")) {


				try {
					string o = (string)readItem("CurrentOperatorLoggedIn");
				}
				catch (Exception ms) {
					string skfg = ms.Message;
				}
			}
			else if (OPCserver.StartsWith("CZJ.SpectralOPC")) {

				try {
					string o = (string)readItem("InProcess.Event.Current");

					writeItem(daItems[3].ItemName, "test test");
				}
				catch (Exception ms) {
					string skfg = ms.Message;
				}

			}
			else { init(); }
			return 0;
		}

		/// <summary>
		/// Resets every shared item to its start value in a fixed order, with 20 to 30 ms pauses
		/// between writes and the control item last. Returns -1 only if an exception gets past the
		/// write methods' own handlers; with OPClevel 0 every write does nothing and it returns 0.
		/// </summary>
		public int init() {

			try {
				writeItem("BlueScan.Sample.Name", "none");
				System.Threading.Thread.Sleep(30);
				writeItem("BlueScan.Sample.Description", "none");
				System.Threading.Thread.Sleep(30);
				writeItem("BlueScan.Measurement", "");
				System.Threading.Thread.Sleep(30);
				writeItem("BlueScan.Product.Name", "");
				System.Threading.Thread.Sleep(30);
				writeItem("BlueScan.Product.Filename", "");
				System.Threading.Thread.Sleep(30);
				writeItem("BlueScan.Product.Productcode", "");
				System.Threading.Thread.Sleep(30);
				writeArray("BlueScan.Product.available Products", Products);
				System.Threading.Thread.Sleep(30);
				writeArray("BlueScan.Product.available Productcodes", PCs);
				System.Threading.Thread.Sleep(30);
				writeItem("BlueScan.Results.n", 0);
				System.Threading.Thread.Sleep(20);
				writeItem("BlueScan.Spectrum.Name", "");
				System.Threading.Thread.Sleep(20);
				writeItem("BlueScan.Spectrum.Filename", "");
				System.Threading.Thread.Sleep(20);
				writeItem("BlueScan.Spectrum.Path", "");
				System.Threading.Thread.Sleep(20);
				writeItem("BlueScan.Error", "");
				System.Threading.Thread.Sleep(30);
				// Mode 5 writes WAITING; any other mode writes the started text.
				if (Mode == 5) writeItem("BlueScan.Control", "WAITING");
				else writeItem("BlueScan.Control", "BlueScan started");
				System.Threading.Thread.Sleep(30);
			}
			catch (Exception eu) {
				MessageBox.Show(eu.Message.ToString() + "\n" + eu.StackTrace.ToString());
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Does nothing unless OPClevel is 1 or 2, so calls made before a successful connect are
		/// dropped without notice.
		/// </summary>
		public void writeItem(string itemName, object itemValue) {
			if (OPClevel == 1) writeDA(daSubscription, itemName, itemValue);
			else if (OPClevel == 2) writeUA(itemName, itemValue);
		}

		/// <summary>
		/// This overload expects a VValues as itemValue and at least five names, one per VValues
		/// field.
		/// </summary>
		public void writeItem(string[] itemName, object itemValue) {
			if (OPClevel == 1) writeDA(daSubscription, itemName, itemValue);
			else if (OPClevel == 2) writeUA(itemName, itemValue);
		}

		/// <summary>
		/// If no subscribed item has the name, ServerHandle stays unset and the write goes out with
		/// the name alone; a write exception only shows its stack trace.
		/// </summary>
		public void writeDA(Opc.Da.Subscription subsc, string itemName, object itemValue) {

			// Create an Item Object and set the name
			Item[] i = new Item[1];
			i[0] = new Item();
			i[0].ItemName = itemName;

			// Create ItemValue object that has the new value that will be set  
			ItemValue[] itemValues = new ItemValue[1];
			itemValues[0] = new ItemValue(i[0]);
			itemValues[0].Value = itemValue;
			itemValues[0].ItemName = itemName;

			// Find the server handle associated with the item we want to write
			for (int j = 0; j < subsc.Items.Length; j++) {

				if (subsc.Items[j].ItemName == itemName) {
					itemValues[0].ServerHandle = subsc.Items[j].ServerHandle;
					break;
				}

			}

			try {
				// Write the item.
				Opc.IdentifiedResult[] results = subsc.Write(itemValues);
			}
			catch (Exception dd) {
				MessageBox.Show(dd.StackTrace.ToString());
			}


		}
		/// <summary>
		/// Builds five writes in the fixed order Name, Unit, Value, gH, nH, so itemName[0] to
		/// itemName[4] must name the matching items; an itemValue of another type throws from the
		/// cast, which is outside the try, and reaches the caller.
		/// </summary>
		public void writeDA(Opc.Da.Subscription subsc, string[] itemName, object itemValue) {

			Item[] i = new Item[5];
			ItemValue[] itemValues = new ItemValue[5];
			for (int c = 0; c < 5; c++) {
				i[c] = new Item();
				i[c].ItemName = itemName[c];
				itemValues[c] = new ItemValue(i[c]);
				if (c == 0) itemValues[c].Value = ((VValues)itemValue).Name;
				if (c == 1) itemValues[c].Value = ((VValues)itemValue).Unit;
				if (c == 2) itemValues[c].Value = ((VValues)itemValue).Value;
				if (c == 3) itemValues[c].Value = ((VValues)itemValue).gH;
				if (c == 4) itemValues[c].Value = ((VValues)itemValue).nH;
				itemValues[c].ItemName = itemName[c];
				// There is no break here, so if names repeat, the last match supplies the handle.
				for (int j = 0; j < subsc.Items.Length; j++) {
					if (subsc.Items[j].ItemName == itemName[c]) {
						itemValues[c].ServerHandle = subsc.Items[j].ServerHandle;
					}
				}
			}


			try {
				// Write the item.
				Opc.IdentifiedResult[] results = subsc.Write(itemValues);
			}
			catch (Exception dd) {
				MessageBox.Show(dd.StackTrace.ToString());
			}


		}

		/// <summary>
		/// Resolves the dotted name against UAitems; with no match, NodeId keeps its default. The
		/// write task is not awaited, so the method returns once the request is started and the
		/// response is not checked.
		/// </summary>
		public void writeUA(string nodeName, object value) {
			try {
				WriteValue wv = new WriteValue {
					Value = new DataValue(value),
					AttributeId = AttributeIds.Value
				};
				for (int i = 0; i < UAitems.Count; i++) {
					if (UAitems[i].Name == nodeName) {
						wv.NodeId = ExpandedNodeId.ToNodeId(UAitems[i].NodeId, channel.NamespaceUris);
						break;
					}
				}
				wre = new WriteRequest {
					NodesToWrite = new WriteValue[] {
							wv
					}
				};
				AttributeServiceSet.WriteAsync(channel, wre);
			}
			catch (Exception dd) {
				MessageBox.Show(dd.Message);
			}
		}
		/// <summary>
		/// Uses the same five-field order as writeDA's array overload, but the casts are inside the
		/// try, so an itemValue of the wrong type is reported in a message box instead of thrown.
		/// </summary>
		public void writeUA(string[] nodeName, object itemValue) {

			try {
				WriteValue[] wv = new WriteValue[5];
				for (int c = 0; c < 5; c++) {
					wv[c] = new WriteValue();
					wv[c].AttributeId = AttributeIds.Value;
					if (c == 0) wv[c].Value = new DataValue(((VValues)itemValue).Name);
					if (c == 1) wv[c].Value = new DataValue(((VValues)itemValue).Unit);
					if (c == 2) wv[c].Value = new DataValue(((VValues)itemValue).Value);
					if (c == 3) wv[c].Value = new DataValue(((VValues)itemValue).gH);
					if (c == 4) wv[c].Value = new DataValue(((VValues)itemValue).nH);
					for (int j = 0; j < UAitems.Count; j++) {
						// Browsed names are compared after "Constituent " is replaced by
						// "Constituent.", so an entry ending in .Constituent 2.Unit matches a
						// requested name ending in .Constituent.2.Unit.
						if ((UAitems[j].Name.Replace("Constituent ", "Constituent.")) == nodeName[c]) {
							wv[c].NodeId = ExpandedNodeId.ToNodeId(UAitems[j].NodeId, channel.NamespaceUris);
							break;
						}
					}
				}

				wre = new WriteRequest {
					NodesToWrite = wv
				};
				AttributeServiceSet.WriteAsync(channel, wre);
			}
			catch (Exception dd) {
				MessageBox.Show(dd.StackTrace.ToString());
			}
		}

		/// <summary>
		/// Only the UA path writes arrays; on the DA path or when not connected, the call does
		/// nothing.
		/// </summary>
		public void writeArray(string itemName, object value) {
			if (OPClevel == 2) writeUAArray(itemName, value);
		}
		/// <summary>
		/// Works like writeUA, with the whole array wrapped in a single DataValue.
		/// </summary>
		public void writeUAArray(string nodeName, object value) {
			try {
				WriteValue wv = new WriteValue {
					Value = new DataValue(value),
					AttributeId = AttributeIds.Value
				};
				for (int i = 0; i < UAitems.Count; i++) {
					if (UAitems[i].Name == nodeName) {
						wv.NodeId = ExpandedNodeId.ToNodeId(UAitems[i].NodeId, channel.NamespaceUris);
						break;
					}
				}
				wre = new WriteRequest {
					NodesToWrite = new WriteValue[] {
							wv
					}
				};
				AttributeServiceSet.WriteAsync(channel, wre);
			}
			catch (Exception dd) {
				MessageBox.Show(dd.Message);
			}
		}

		/// <summary>
		/// Only the DA path returns a value, and fills the matching OPC_ field at once. The UA path
		/// always returns null and fills the OPC_ fields asynchronously.
		/// </summary>
		public object readItem(string itemName) {
			// keep receives the value's ToString text; a null value is returned without being
			// stored.
			if(OPClevel == 1) { object v = readDA(daSubscription, itemName); if (v != null) keep(itemName, v.ToString()); return v; }
			else if(OPClevel == 2) readUA(itemName);
			return null;
		}

		/// <summary>
		/// Reads the items one at a time in list order until the name matches, printing each value,
		/// so a name at index 2 costs three server reads; a name not in daItems reads every item
		/// and returns null.
		/// </summary>
		public object readDA(Opc.Da.Subscription daSubscription, string itemName) {
			object result = null;

			try {
				for (int pp = 0; pp < daItems.Count; pp++) {

					Item[] temp = new Item[1];
					temp[0] = daItems[pp];

					try {
						ItemValueResult[] got_values = daSubscription.Read(temp);

						Console.Out.WriteLine((pp + 1).ToString() + " " + daItems[pp].ItemName + " " + daItems[pp].ItemPath + " " + got_values[0].Value?.ToString());

						if (daItems[pp].ItemName == itemName) {
							result = got_values[0].Value;
							break;
						}
					}
					catch (Exception eu) {

						// A failed read of one item is logged, and the walk moves on to the next
						// item.
						string nxn = eu.Message;
						Console.Out.WriteLine("Error reading: " + (pp + 1).ToString() + " " + daItems[pp].ItemName);
						
					}
				}
			}
			catch (Exception dd) {
				// Any other failure is swallowed, and the result found so far, possibly null, is
				// returned.
				string gf = dd.Message;
			}
			return result;

		}

		/// <summary>
		/// async void, so readItem returns null for OPC UA before the read finishes. The value
		/// arrives later through the matching OPC_ field (keep).
		/// </summary>
		public async void readUA(string nodeName) {
			try {
						
				// This parsed node id is what gets read when nodeName is not in UAitems.
				ReadValueId rv = new ReadValueId {
					AttributeId = AttributeIds.Value,
					NodeId = NodeId.Parse("ns=2;s=Demo.History.DoubleWithHistory"),
				};
				for (int i = 0; i < UAitems.Count; i++) {
					if (UAitems[i].Name == nodeName) {
						rv.NodeId = ExpandedNodeId.ToNodeId(UAitems[i].NodeId, channel.NamespaceUris);
						break;
					}
				}
				rre = new ReadRequest {
					NodesToRead = new ReadValueId[] {
							rv
					}
				};
				ReadResponse ReadResponse = await AttributeServiceSet.ReadAsync(channel, rre);
				var lv1 = ReadResponse.Results[0];

				// Only non-null values reach keep, and they are passed as text.
				if (lv1.Value != null) {
					Console.Out.Write("\n" + lv1.Value.ToString());
					keep(nodeName, lv1.Value.ToString());
				}
				else Console.Out.Write("-");
			}

			catch (Exception dd) {
				MessageBox.Show(dd.Message);
			}
		}

		/// <summary>
		/// Stores a value read into its OPC_ field; only the six names listed below are stored.
		/// </summary>
		private void keep(string nodeName, string value) {
			if (nodeName == "BlueScan.Control") OPC_Command = value;
			else if (nodeName == "BlueScan.Product.Name") OPC_MName = value;
			else if (nodeName == "BlueScan.Product.Productcode") OPC_MPC = value;
			else if (nodeName == "BlueScan.Sample.Name") OPC_SName = value;
			else if (nodeName == "BlueScan.Sample.Description") OPC_SDesc = value;
			else if (nodeName == "BlueScan.Measurement") OPC_Meas = value;
		}



		/// <summary>
		/// Shows the first namespace URI, then sends the request last stored in wre without
		/// awaiting; wre is null until writeUA or writeUAArray has run.
		/// </summary>
		private void WriteA(UaTcpSessionChannel channel) {
			MessageBox.Show("32 " + channel.NamespaceUris[0].ToString());

			AttributeServiceSet.WriteAsync(channel, wre);
		}
		/// <summary>
		/// Awaited form of WriteA, using the static channel.
		/// </summary>
		private static async Task WriteAsync() {
			MessageBox.Show("31 " + channel.NamespaceUris[0].ToString());
			await AttributeServiceSet.WriteAsync(channel, wre);
		}

		/// <summary>
		/// DataChanged handler for the DA subscription: builds a text block with the name, value,
		/// quality and timestamp of each changed item; the ?. on Value keeps a null value from
		/// throwing.
		/// </summary>
		private static void OnTransactionCompleted(object group, object hReq, Opc.Da.ItemValueResult[] items) {

			string stt = "------------------->\n";
			stt += "DataChanged ...\n";



			for (int ii = 0; ii < items.GetLength(0); ii++) {
				stt += "Item DataChange - ItemId: " + items[ii].ItemName + "\n";
				stt += " Value: " + items[ii].Value?.ToString() + "\n";
				stt += " Quality: " + items[ii].Quality.ToString() + "\n";
				stt += " TimeStamp: " + items[ii].Timestamp.ToString() + "\n";
			}

			stt += "-------------------<\n";
		}

		/// <summary>
		/// Writes the stop values, control text first, with the same pauses as init but without the
		/// array items, then closes whichever link OPClevel names; with OPClevel 0 the writes do
		/// nothing and nothing is closed.
		/// </summary>
		public void disconnect() {
			writeItem("BlueScan.Control", "BlueScan stopped");
			System.Threading.Thread.Sleep(30);
			writeItem("BlueScan.Sample.Name", "none");
			System.Threading.Thread.Sleep(30);
			writeItem("BlueScan.Sample.Description", "none");
			System.Threading.Thread.Sleep(30);
			writeItem("BlueScan.Measurement", "");
			System.Threading.Thread.Sleep(30);
			writeItem("BlueScan.Product.Name", "");
			System.Threading.Thread.Sleep(30);
			writeItem("BlueScan.Product.Filename", "");
			System.Threading.Thread.Sleep(30);
			writeItem("BlueScan.Product.Productcode", "");
			System.Threading.Thread.Sleep(30);
			writeItem("BlueScan.Results.n", 0);
			System.Threading.Thread.Sleep(20);
			writeItem("BlueScan.Spectrum.Name", "");
			System.Threading.Thread.Sleep(20);
			writeItem("BlueScan.Spectrum.Filename", "");
			System.Threading.Thread.Sleep(20);
			writeItem("BlueScan.Spectrum.Path", "");
			System.Threading.Thread.Sleep(20);
			writeItem("BlueScan.Error", "");
			System.Threading.Thread.Sleep(30);

			if (OPClevel == 1 && daServer != null) daServer.Disconnect();
			else if (OPClevel == 2) {

				// CloseAsync is not awaited, so the loop polls State until it reaches Closed or Faulted.
				channel.CloseAsync();
				while (channel.State != CommunicationState.Closed && channel.State != CommunicationState.Faulted) {
					System.Threading.Thread.Sleep(200);
				}
				// Kills the server process started by connectUA, if it started one.
				if (OPCprogram != "") pp.Kill();
				System.Threading.Thread.Sleep(200);
			}
		}
		/// <summary>
		/// Picks anonymous when the endpoint offers it; otherwise, if a UserName token is offered,
		/// it asks for a user name and password on the console; it returns null when neither is
		/// offered. It contains no await, so it completes synchronously.
		/// </summary>
		private static async Task<IUserIdentity> ShowSignInDialog(EndpointDescription endpoint) {
			IUserIdentity userIdentity = null;

			if (endpoint.UserIdentityTokens.Any(p => p.TokenType == UserTokenType.Anonymous)) {
				userIdentity = new AnonymousIdentity();
			}
			else if (endpoint.UserIdentityTokens.Any(p => p.TokenType == UserTokenType.UserName)) {
				Console.WriteLine("Server is requesting UserName identity...");
				Console.Write("Enter user name: ");
				var userName = Console.ReadLine();
				Console.Write("Enter password: ");
				var password = Console.ReadLine();
				userIdentity = new UserNameIdentity(userName, password);
			}

			else {

				Console.WriteLine("Program supports servers requesting Anonymous and UserName identity.");
			}
			return userIdentity;
		}

		/// <summary>
		/// Five values of one result; the array write overloads map them by position to five item
		/// names.
		/// </summary>
		public struct VValues {
			public string Name;
			public string Unit;
			public double Value;
			public double gH;
			public double nH;
		}
	}
}
