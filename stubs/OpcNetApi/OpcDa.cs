// Stand-in for the OPC DA client libraries (OpcNetApi / OpcNetApi.Com): COM and DCOM can't be had here, so there is
// no real DA server. One in-memory server, registered as "BlueScan.OPCServer", holds the BlueScan item tree and its
// values so the program's DA path runs (browse, subscribe, write, read). Own code, only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc
{
	public class Specification
	{
		public static readonly Specification COM_DA_10 = new Specification("DA 1.0");
		public static readonly Specification COM_DA_20 = new Specification("DA 2.0");
		Specification(string description) { }
	}

	public interface IFactory { }

	public class URL
	{
		public URL(string url) { Url = url; }
		public string Url { get; }
		/// <summary>The server name after the host ("opcda://localhost/Name" gives "Name").</summary>
		public string Path => Url.Substring(Url.IndexOf('/', Url.IndexOf("//") + 2) + 1);
	}

	public class Server
	{
		public string Name { get; protected set; }
	}

	public class ItemIdentifier
	{
		public ItemIdentifier() { }
		public ItemIdentifier(string itemName) { ItemName = itemName; }
		public ItemIdentifier(ItemIdentifier item) { ItemName = item.ItemName; ItemPath = item.ItemPath; ServerHandle = item.ServerHandle; }
		public string ItemName { get; set; }
		public string ItemPath { get; set; }
		public object ServerHandle { get; set; }
	}

	public class IdentifiedResult : ItemIdentifier
	{
		public IdentifiedResult(ItemIdentifier item) : base(item) { }
	}
}

namespace Opc.Da
{
	public enum browseFilter { all }

	public class BrowseFilters
	{
		public browseFilter BrowseFilter { get; set; } = browseFilter.all;
	}

	public class BrowsePosition { }

	public class BrowseElement
	{
		public string Name { get; set; }
		public string ItemName { get; set; }
		public bool HasChildren { get; set; }
	}

	public class Item : ItemIdentifier
	{
		public Item() { }
		public Item(ItemIdentifier item) : base(item) { }
		public bool Active { get; set; }
		public bool ActiveSpecified { get; set; }
	}

	public class ItemResult : Item
	{
		public ItemResult(Item item) : base(item) { }
	}

	public class ItemValue : ItemIdentifier
	{
		public ItemValue() { }
		public ItemValue(ItemIdentifier item) : base(item) { }
		public object Value { get; set; }
	}

	public class ItemValueResult : ItemValue
	{
		public ItemValueResult(ItemIdentifier item, object value) : base(item) { Value = value; Timestamp = DateTime.Now; }
		public string Quality { get; set; } = "good";
		public DateTime Timestamp { get; set; }
	}

	public class SubscriptionState
	{
		public bool Active { get; set; }
		public int UpdateRate { get; set; }
		public float Deadband { get; set; }
	}

	public delegate void DataChangedEventHandler(object subscriptionHandle, object requestHandle, ItemValueResult[] values);

	/// <summary>The in-memory DA server: a tree of item names ("BlueScan.Sample.Name") and their values.</summary>
	public class Server : Opc.Server
	{
		/// <summary>Item name → value for every leaf; branches are the dotted prefixes.</summary>
		internal static readonly Dictionary<string, object> Values = BuildTree();
		internal const string RegisteredName = "BlueScan.OPCServer";
		bool connected;

		public Server(IFactory factory, URL url) { Name = url.Path; }
		internal Server(string name) { Name = name; }

		static Dictionary<string, object> BuildTree()
		{
			var v = new Dictionary<string, object>();
			foreach (string n in new[] { "Sample.Name", "Sample.Description", "Measurement", "Product.Name", "Product.Filename",
				"Product.Productcode", "Spectrum.Name", "Spectrum.Filename", "Spectrum.Path", "Error", "Control" })
				v["BlueScan." + n] = "";
			v["BlueScan.Results.n"] = 0;
			for (int c = 1; c <= 20; c++)
			{
				string p = "BlueScan.Results.Constituent." + c + ".";
				v[p + "Name"] = ""; v[p + "Unit"] = ""; v[p + "Value"] = 0.0; v[p + "gH"] = 0.0; v[p + "nH"] = 0.0;
			}
			return v;
		}

		public void Connect()
		{
			if (Name != RegisteredName) throw new InvalidOperationException("OPC DA server " + Name + " is not registered.");
			connected = true;
		}

		public void Disconnect() { connected = false; }

		/// <summary>The children of a branch (the root when the item name is null), in the order the tree holds them.</summary>
		public BrowseElement[] Browse(ItemIdentifier itemID, BrowseFilters filters, out BrowsePosition position)
		{
			position = null;
			if (!connected) throw new InvalidOperationException("Not connected.");
			string prefix = string.IsNullOrEmpty(itemID?.ItemName) ? "" : itemID.ItemName + ".";
			var list = new List<BrowseElement>();
			foreach (string key in Values.Keys.Where(k => k.StartsWith(prefix)))
			{
				string rest = key.Substring(prefix.Length);
				int dot = rest.IndexOf('.');
				string name = dot < 0 ? rest : rest.Substring(0, dot);
				if (list.Any(e => e.Name == name)) continue;
				list.Add(new BrowseElement { Name = name, ItemName = prefix + name, HasChildren = dot >= 0 });
			}
			return list.ToArray();
		}

		public Subscription CreateSubscription(SubscriptionState state)
		{
			if (!connected) throw new InvalidOperationException("Not connected.");
			return new Subscription(state);
		}
	}

	public class Subscription
	{
		readonly List<Item> items = new List<Item>();

		internal Subscription(SubscriptionState state) { State = state; }

		public SubscriptionState State { get; }
		public Item[] Items => items.ToArray();
		public event DataChangedEventHandler DataChanged;

		/// <summary>Adds the items; each known item gets its name as server handle.</summary>
		public ItemResult[] AddItems(Item[] toAdd)
		{
			var results = new List<ItemResult>();
			foreach (Item i in toAdd)
			{
				var r = new ItemResult(i) { ServerHandle = Server.Values.ContainsKey(i.ItemName) ? i.ItemName : null, Active = i.Active };
				if (r.ServerHandle != null) items.Add(new Item(r) { Active = i.Active });
				results.Add(r);
			}
			return results.ToArray();
		}

		public ItemValueResult[] Read(Item[] toRead)
		{
			return toRead.Select(i =>
			{
				if (!Server.Values.TryGetValue(i.ItemName, out object v)) throw new KeyNotFoundException("Unknown item " + i.ItemName);
				return new ItemValueResult(i, v);
			}).ToArray();
		}

		/// <summary>Stores each value of a known item and reports the changed ones to DataChanged.</summary>
		public IdentifiedResult[] Write(ItemValue[] values)
		{
			var changed = values.Where(v => v.ItemName != null && Server.Values.ContainsKey(v.ItemName)).ToArray();
			foreach (ItemValue v in changed) Server.Values[v.ItemName] = v.Value;
			if (changed.Length > 0 && State.Active) DataChanged?.Invoke(this, null, changed.Select(v => new ItemValueResult(v, v.Value)).ToArray());
			return values.Select(v => new IdentifiedResult(v)).ToArray();
		}
	}
}

namespace OpcCom
{
	/// <summary>Lists the registered DA servers: the in-memory one, for DA 2.0.</summary>
	public class ServerEnumerator
	{
		public Opc.Server[] GetAvailableServers(Opc.Specification specification)
		{
			return specification == Opc.Specification.COM_DA_20 ? new Opc.Server[] { new Opc.Da.Server(Opc.Da.Server.RegisteredName) } : new Opc.Server[0];
		}
	}

	public class Factory : Opc.IFactory { }
}
