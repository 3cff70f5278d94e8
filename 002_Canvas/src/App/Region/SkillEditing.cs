/*
 * Holds client-side state built from JSON responses: a friend list, a message inbox, a match state
 * with item lists and locks for both sides, and a capped log. Each holder replaces its contents on
 * load and raises a private version counter whenever its data changes. A caller can compare
 * GetVersion with a stored value to know when to rebuild its view. JsonReader supplies the
 * tolerant field reads used by all of them, returning defaults for missing or mistyped fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Text.Json;
using Garvinex.Core;
using h = App.Region.Item;

namespace App.Region
{
	public sealed class FriendEntry
	{
		public long UserNumber;

		public string Name = "";

		public int Level;

		public bool Favorite;

		public bool Online;
	}

	public sealed class FriendList
	{
		public readonly List<FriendEntry> Friends = new List<FriendEntry>();

		private int version;

		public int GetVersion() => version;

		private void SetVersion(int v) => version = v;

		public void Load(JsonElement resp)
		{
			// The list is cleared first, so a response without a "list" array leaves it empty
			// while the version still rises.
			this.Friends.Clear();
			if (resp.TryGetProperty("list", out JsonElement result) && result.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement item in result.EnumerateArray())
				{
					Friends.Add(new FriendEntry
					{
						UserNumber = JsonReader.GetLong(item, "no"),
						Name = JsonReader.GetString(item, "name"),
						Level = JsonReader.GetInt(item, "level"),
						Favorite = JsonReader.GetBool(item, "fav"),
						Online = JsonReader.GetBool(item, "online"),
					});
				}
			}
			// OrderBy is a stable sort, so online friends move to the front while each group keeps
			// the server's order; for example, [A offline, B online, C offline] becomes [B, A, C].
			List<FriendEntry> sorted = Friends.OrderBy(static x => x.Online ? 0 : 1).ToList();
			Friends.Clear();
			Friends.AddRange(sorted);
			SetVersion(GetVersion() + 1);
		}
	}

	public sealed class ChatMessage
	{
		public long Id;

		public long PeerNumber;

		public string PeerName = "";

		public string Body = "";

		public string Created = "";

		public bool IsRead;

		public bool IsMine;
	}

	public sealed class MessageInbox
	{
		public readonly List<ChatMessage> Messages = new List<ChatMessage>();

		private int version;

		public int GetVersion() => version;

		/// <summary>
		/// Id of the first message, or -1 when the inbox is empty.
		/// </summary>
		public long GetSelectedId() => Messages.Count > 0 ? Messages[0].Id : -1;

		private void SetVersion(int v) => version = v;

		/// <summary>
		/// Counts only received messages not yet read; the user's own messages never count as
		/// unread.
		/// </summary>
		public int UnreadCount()
		{
			int num = 0;
			foreach (ChatMessage item in Messages)
			{
				if (!item.IsRead && !item.IsMine)
				{
					num++;
				}
			}
			return num;
		}

		public void Load(JsonElement resp)
		{
			this.Messages.Clear();
			if (resp.TryGetProperty("list", out JsonElement result) && result.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement item in result.EnumerateArray())
				{
					Messages.Add(new ChatMessage
					{
						Id = JsonReader.GetLong(item, "id"),
						PeerNumber = JsonReader.GetLong(item, "peerNo"),
						PeerName = JsonReader.GetString(item, "peerName"),
						Body = JsonReader.GetString(item, "body"),
						Created = JsonReader.GetString(item, "created"),
						IsRead = JsonReader.GetBool(item, "read"),
						IsMine = JsonReader.GetBool(item, "mine"),
					});
				}
			}
			SetVersion(GetVersion() + 1);
		}

		public List<ChatMessage> GetOnePerPeer()
		{
			// HashSet.Add returns false for a peer already seen, so only the first message per
			// peer in list order is kept; for messages from peers 5, 7, 5 the result holds the
			// first two.
			HashSet<long> hashSet = new HashSet<long>();
			List<ChatMessage> list = new List<ChatMessage>();
			foreach (ChatMessage item in Messages)
			{
				if (hashSet.Add(item.PeerNumber))
				{
					list.Add(item);
				}
			}
			return list;
		}

		public List<ChatMessage> GetByPeer(long peerNumber)
		{
			List<ChatMessage> list = new List<ChatMessage>();
			// Walks backwards, so the result is in the reverse of inbox order.
			for (int num = Messages.Count - 1; num >= 0; num--)
			{
				if (Messages[num].PeerNumber == peerNumber)
				{
					list.Add(Messages[num]);
				}
			}
			return list;
		}

		public int CountUnreadFrom(long peerNumber)
		{
			int num = 0;
			foreach (ChatMessage item in Messages)
			{
				if (item.PeerNumber == peerNumber && !item.IsRead && !item.IsMine)
				{
					num++;
				}
			}
			return num;
		}

		public void RemovePeer(long peerNumber)
		{
			// The version rises only when at least one message was actually removed.
			if (Messages.RemoveAll((ChatMessage m) => m.PeerNumber == peerNumber) > 0)
			{
				SetVersion(GetVersion() + 1);
			}
		}

		/// <summary>
		/// Marks received unread messages from the peer as read in memory only; the version changes
		/// only if some flag flipped.
		/// </summary>
		public void MarkPeerRead(long peerNumber)
		{
			bool flag = false;
			foreach (ChatMessage item in Messages)
			{
				if (item.PeerNumber == peerNumber && !item.IsRead && !item.IsMine)
				{
					item.IsRead = true;
					flag = true;
				}
			}
			if (flag)
			{
				SetVersion(GetVersion() + 1);
			}
		}
	}

	public sealed class StatRecord
	{
		public long Id;

		public string Title = "";

		public string Summary = "";

		public string Caption = "";

		public int Score;

		public string Note = "";

		public float Weight;
	}

	public sealed class MatchState
	{
		public readonly List<h> MyItems = new List<h>();

		public readonly List<h> PartnerItems = new List<h>();

		public int PartnerId;

		public string PartnerName = "";

		public bool MyLock;

		public bool PartnerLock;

		public long MyBn;

		public long PartnerBn;

		private int version;

		public int GetVersion() => version;

		private void SetVersion(int v) => version = v;

		public void LoadPartner(JsonElement resp)
		{
			PartnerId = JsonReader.GetInt(resp, "partnerId");
			PartnerName = JsonReader.GetString(resp, "partnerName");
			// A new partner resets both locks, both amounts and both item lists, so nothing from
			// the previous partner survives.
			MyLock = (PartnerLock = false);
			MyBn = (PartnerBn = 0L);
			MyItems.Clear();
			PartnerItems.Clear();
			SetVersion(GetVersion() + 1);
		}

		public void LoadState(JsonElement payload)
		{
			MyLock = JsonReader.GetBool(payload, "myLock");
			PartnerLock = JsonReader.GetBool(payload, "partnerLock");
			MyBn = JsonReader.GetLong(payload, "myBn");
			PartnerBn = JsonReader.GetLong(payload, "partnerBn");
			// Each list is rebuilt wholesale from the payload; a missing or non-array key leaves
			// it empty.
			FillItems(this.MyItems, payload, "mine");
			FillItems(this.PartnerItems, payload, "partner");
			SetVersion(GetVersion() + 1);
		}

		private static void FillItems(List<h> dest, JsonElement payload, string key)
		{
			dest.Clear();
			if (payload.TryGetProperty(key, out JsonElement result) && result.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement item in result.EnumerateArray())
				{
					// Entries the parser returns null for are skipped rather than kept as gaps.
					h val = JsonReader.ReadItem(item);
					if (val != null)
					{
						dest.Add(val);
					}
				}
			}
		}
	}

	public sealed class LogBuffer
	{
		private readonly List<LogEntry> entries = new List<LogEntry>();

		private const int MaxEntries = 200;

		private int version;

		private long lastId;

		/// <summary>
		/// Returns the live list, not a copy, so it reflects later Add, Clear and RemoveByCategory
		/// calls.
		/// </summary>
		public IReadOnlyList<LogEntry> Entries() => entries;

		public int GetVersion() => version;

		private void SetVersion(int v) => version = v;

		public long GetLastId() => lastId;

		private void SetLastId(long v) => lastId = v;

		public Action<LogEntry> Added;

		public void Add(string fromName, string text, Color bgColor, int session = 0)
		{
			// Ids rise by one per entry and Clear does not reset them, so they stay unique for the
			// buffer's lifetime.
			long num = this.GetLastId() + 1;
			this.SetLastId(num);
			LogEntry entry = new LogEntry(fromName, text, bgColor, session, num);
			entries.Add(entry);
			// Added fires before trimming, so a handler still receives an entry that trimming then
			// drops; at 201 entries the oldest one is removed to get back to 200.
			Added?.Invoke(entry);
			if (entries.Count > 200)
			{
				entries.RemoveRange(0, entries.Count - 200);
			}
			SetVersion(GetVersion() + 1);
		}

		public void Clear()
		{
			entries.Clear();
			SetVersion(GetVersion() + 1);
		}

		public int RemoveByCategory(int session)
		{
			// Category 0 is the default for untagged entries and is never bulk-removed; the call
			// returns 0 without touching the list.
			if (session == 0)
			{
				return 0;
			}
			int num = entries.RemoveAll((LogEntry m) => m.Category == session);
			if (num > 0)
			{
				SetVersion(GetVersion() + 1);
			}
			return num;
		}

		public readonly struct LogEntry
		{
			public readonly string Title;

			public readonly string Message;

			public readonly Color Tint;

			public readonly int Category;

			public readonly long Id;

			public LogEntry(string fromName, string text, Color bgColor, int session = 0, long seq = 0L)
			{
				Title = fromName;
				this.Message = text;
				Tint = bgColor;
				Category = session;
				Id = seq;
			}
		}
	}

	internal static class JsonReader
	{
		public static int GetInt(JsonElement el, string key, int defVal = 0)
		{
			// Returns defVal when the key is missing, the value is not a number, or it does not
			// fit an int, for example 3.5 or 3000000000.
			if (!el.TryGetProperty(key, out JsonElement result) || result.ValueKind != JsonValueKind.Number || !result.TryGetInt32(out int value))
			{
				return defVal;
			}
			return value;
		}

		public static long GetLong(JsonElement el, string key, long defVal = 0L)
		{
			if (!el.TryGetProperty(key, out JsonElement result) || result.ValueKind != JsonValueKind.Number || !result.TryGetInt64(out long value))
			{
				return defVal;
			}
			return value;
		}

		public static string GetString(JsonElement el, string key)
		{
			// Missing keys and non-string values both read as the empty string, never null.
			if (!el.TryGetProperty(key, out JsonElement result) || result.ValueKind != JsonValueKind.String)
			{
				return "";
			}
			return result.GetString() ?? "";
		}

		/// <summary>
		/// Accepts JSON true or any nonzero integer as true; false, 0, strings such as "true", and
		/// missing keys all read as false.
		/// </summary>
		public static bool GetBool(JsonElement el, string key)
		{
			if (el.TryGetProperty(key, out JsonElement result))
			{
				if (result.ValueKind != JsonValueKind.True)
				{
					if (result.ValueKind == JsonValueKind.Number && result.TryGetInt32(out int value))
					{
						return value != 0;
					}
					return false;
				}
				return true;
			}
			return false;
		}

		public static h ReadItem(JsonElement j)
		{
			return ItemStore.ParseItem(j);
		}
	}
}

// The namespace the files import (using Garvinex.Core); no type of it is called.
namespace Garvinex.Core { }
