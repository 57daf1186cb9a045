using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;
using Property = Peldelix.Host.HostBridge.Property;

namespace Peldelix.Titles.Fable2
{
	// "Your properties": every house you own, what it is worth, and what it costs to mend.
	public static class Engine_UiPropertySource
	{
		public const string SourceName = "properties";

		// What kind of question is put to the partner.
		public const int ProposalKind = 3;
		public const int BusinessKind = 4;

		public const string RepairAction = "PropertyRepair:";
		public const string RepairMessage = "property.repair=";

		// Fixes every property you own that is not at full condition, cheapest first
		// while the gold lasts.
		public const string RepairAllAction = "PropertyRepairAll";
		public const string RepairAllMessage = "property.repairall=";

		// Partnership: marry or form a business partnership with your co-op partner.
		public const string PartnerAction = "Partner:";

		// The icon every house-ownership row is drawn with.
		private const string Icon = @"Art\GUI\WheelIcons\icon_logbook.tga";

		// A row that fixes everything it can afford, cheapest first.
		private const string RepairAllRow = "Property:all";

		private const string RowPrefix = "Property:";
		private const string Gold = "<gold_img>";

		// Every property seen so far, so an action can name one by uid.
		private static readonly Dictionary<ulong, Property> _known = new Dictionary<ulong, Property>();

		public static readonly string[] Rings = new string[]
		{
			"ObjectInventoryGiftRing",
			"ObjectInventoryGiftRing_1",
			"ObjectInventoryGiftRing_2",
			"ObjectInventoryGiftRing_3",
			"ObjectInventoryGiftRing_4",
			"ObjectInventoryGiftRing_5Star"
		};

		// The one who opened the menu.
		public static int MenuPlayer()
		{
			if (!CoopSession.LocalCoop)
			{
				// Outside local co-op, the client is always player 2 and the host player 1.
				return CoopSession.IsClient ? 2 : 1;
			}
			return Fable2Bridge.GetMenuOwner();
		}

		// Whichever wedding ring they are carrying, by name.
		public static string RingOf(int player)
		{
			foreach (var ring in Rings)
			{
				// This returns the first ring held, in the order of Rings. Null means none, and
				// proposing is then refused.
				if (Fable2Bridge.GetItemCount(player, ring) > 0)
				{
					return ring;
				}
			}
			return null;
		}

		// Either home count, as the host keeps it.
		private static bool EitherOwnsAHome()
		{
			return Peldelix.Host.HostBridge.GetPlayerValue(1, "peldelix.homes.1") > 0f
				|| Peldelix.Host.HostBridge.GetPlayerValue(1, "peldelix.homes.2") > 0f;
		}

		public static Action<int> AskPartner { get; set; }

		// ================================================================ rows

		public static IReadOnlyList<Engine_UiMenuSources.Row> Rows(string argument)
		{
			List<Engine_UiMenuSources.Row> rows = new List<Engine_UiMenuSources.Row>();

			int? partnership = Fable2Bridge.GetPartnership();
			// With no partner there are no partner rows at all.
			if (partnership.HasValue)
			{
				// 0 is no partnership, 1 is business and 2 or more is married. Proposing is
				// offered until married.
				if (partnership.Value < 2)
				{
					rows.Add(PartnerRow("propose", "Propose marriage to your partner"));
				}
				// 0 offers business, 1 offers ending it, anything else offers divorce.
				rows.Add(PartnerRow(partnership.Value == 0 ? "business" : partnership.Value == 1 ? "end" : "divorce",
					partnership.Value == 0 ? "Offer your partner a business partnership" :
					partnership.Value == 1 ? "End your business partnership" : "Divorce your partner"));
			}

			List<Property> properties = Fable2Bridge.GetProperties(0);

			int wornCount = 0;
			int wornCost = 0;
			foreach (Property p in properties)
			{
				if (p.Condition < 1f && p.RepairCost > 0)
				{
					wornCount++;
					wornCost += p.RepairCost;
				}
			}

			// The repair-all row is there whenever any property is owned.
			if (properties.Count > 0)
			{
				// When nothing is worn the row still appears, greyed and with no action.
				rows.Add(new Engine_UiMenuSources.Row(RepairAllRow,
					wornCount != 0
						? "Repair all " + wornCount.ToString(CultureInfo.InvariantCulture) + " " +
						  (wornCount == 1 ? "property" : "properties") + " — " +
						  wornCost.ToString(CultureInfo.InvariantCulture) + " gold"
						: "Repair all — nothing needs repairing",
					Icon, EventType: 0, Id: 0u, Rating: Engine_UiMenuConstants.EmptyRatingSlide,
					Committable: false,
					Ghosted: wornCount == 0,
					Command: wornCount != 0 ? RepairAllAction : null));
			}

			foreach (Property property in properties)
			{
				// Entries are added or overwritten here and never removed, so actions and notices
				// can name any house listed before.
				_known[property.Uid] = property;

				string name = Name(property);
				// A rented home always shows its condition, even at full, because rent collection
				// wears it down.
				string status = property.IsHome && property.IsRented ||
					property.Condition < 1f
					? name + " — " + Percent(property.Condition) + " condition"
					: name;
				if (property.IsShared)
				{
					status += " — shared with your partner";
				}

				bool canRepair = property.Condition < 1f && property.RepairCost > 0;
				// The uid is written as 16 hex digits, for example 255 becomes
				// "Property:00000000000000FF". UidOf and Run parse it back as hex.
				rows.Add(new Engine_UiMenuSources.Row(RowPrefix + property.Uid.ToString("X16"),
					canRepair
						? status + " — Repair " + property.RepairCost.ToString(CultureInfo.InvariantCulture) + " gold"
						: status,
					Icon, EventType: 0, Id: 0u, Rating: Engine_UiMenuConstants.EmptyRatingSlide,
					Committable: false,
					Ghosted: !canRepair,
					Command: canRepair ? RepairAction + property.Uid.ToString("X16") : null));
			}

			return rows;
		}

		private static Engine_UiMenuSources.Row PartnerRow(string verb, string label)
		{
			return new Engine_UiMenuSources.Row(PartnerAction + verb, label,
				Icon, EventType: 0, Id: 0u, Rating: Engine_UiMenuConstants.EmptyRatingSlide,
				Committable: false,
				Ghosted: false,
				Command: PartnerAction + verb);
		}

		// The name a house is sold under, in the player's language, so the title, the
		// repair question and the notice all read as the same house.
		public static string Name(Property property)
		{
			Engine_BabelDatabase strings = Engine_UiInventorySource.Strings;
			if (strings != null && property.NameTag.Length > 0)
			{
				if (strings.TryGetString(property.NameTag, out string name) && name.Length > 0)
				{
					return name;
				}
			}

			// This falls back to the raw tag when there is no translation, and to a generic name
			// when the tag is empty.
			return property.NameTag.Length == 0 ? "A property" : property.NameTag;
		}

		// The remembered list, since a notice only carries the uid.
		public static string NameOf(ulong uid)
		{
			// On a miss, every property is fetched again once before falling back to a generic
			// phrase.
			if (!_known.ContainsKey(uid))
			{
				foreach (Property each in Fable2Bridge.GetProperties(0))
				{
					_known[each.Uid] = each;
				}
			}
			return _known.TryGetValue(uid, out Property property) ? Name(property) : "one of your properties";
		}

		private static string Percent(float condition)
		{
			// This rounds to a whole percent, so a condition of 0.996 reads "100%" while the house
			// still counts as repairable.
			return ((int)MathF.Round(condition * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
		}

		// ================================================================ acting

		public static bool Run(string action)
		{
			// Marriage and the business: the partnership itself, which changes how every
			// house from then on is owned.
			if (action.StartsWith(PartnerAction, StringComparison.Ordinal))
			{
				RunPartner(action.Substring(PartnerAction.Length));
				return true;
			}

			// Fix them all and let the host spend the gold, cheapest first.
			if (action == RepairAllAction)
			{
				RunRepairAll();
				return true;
			}

			if (!action.StartsWith(RepairAction, StringComparison.Ordinal) ||
				!ulong.TryParse(action.Substring(RepairAction.Length),
					NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong uid))
			{
				return false;
			}

			// The cost shown is the remembered one. It is 0 when the uid was never listed.
			int cost = _known.TryGetValue(uid, out Property property) ? property.RepairCost : 0;
			string uidText = uid.ToString("X16", CultureInfo.InvariantCulture);
			// Ask before taking the gold. A client sends the request on to the host.
			Engine_UiHostBoxes.Ask(
				"Do you want to fully repair " + NameOf(uid) + "? It will cost " +
					cost.ToString(CultureInfo.InvariantCulture) + " gold.",
				() =>
				{
					if (CoopSession.IsClient)
					{
						HostBridge.CoopSend(RepairMessage + uidText);
					}
					else
					{
						// The player is worked out when the question is confirmed, not when it is
						// asked.
						int player = CoopSession.LocalCoop && Fable2Bridge.GetMenuOwner() == 2 ? 2 : 1;
						HostBridge.PostFrontEndAction("Property:repair:" + player + ":" + uidText);
					}
				},
				null,
				"property:repair:" + uidText);
			return true;
		}

		// Every house this menu lets you repair, cheapest first.
		private static List<Property> Worn()
		{
			List<Property> worn = new List<Property>();
			// This reads a fresh list from the host, so it covers only properties still owned,
			// the same ones Rows lists. Ties in cost come out in no fixed order.
			foreach (Property property in Fable2Bridge.GetProperties(0))
			{
				if (property.Condition < 1f && property.RepairCost > 0)
				{
					worn.Add(property);
				}
			}
			worn.Sort((a, b) => a.RepairCost.CompareTo(b.RepairCost));
			return worn;
		}

		private static void RunRepairAll()
		{
			// The count and total asked about come from the list fetched now. The host does the
			// actual spending, so what it reports back can differ.
			List<Property> worn = Worn();
			int total = 0;
			foreach (Property p in worn)
			{
				total += p.RepairCost;
			}

			Engine_UiHostBoxes.Ask(
				"Do you want to fully repair all " + worn.Count.ToString(CultureInfo.InvariantCulture) +
				" of your properties? " +
				"It will cost " + total.ToString(CultureInfo.InvariantCulture) + " gold. " +
				"If you cannot pay it all, the cheapest are repaired first.",
				() =>
				{
					if (CoopSession.IsClient)
					{
						HostBridge.CoopSend(RepairAllMessage);
					}
					else
					{
						int player = CoopSession.LocalCoop && Fable2Bridge.GetMenuOwner() == 2 ? 2 : 1;
						HostBridge.PostFrontEndAction("Property:repairall:" + player);
					}
				},
				null,
				"property:repairall");
		}

		// Marry, go into business, or end either: each asked with what it costs or changes.
		private static void RunPartner(string verb)
		{
			switch (verb)
			{
				case "propose":
					// The ring is checked first, then the home. Only the first missing one is
					// reported.
					if (RingOf(MenuPlayer()) == null)
					{
						Told?.Invoke("You need a wedding ring to propose.");
						break;
					}
					if (!EitherOwnsAHome())
					{
						Told?.Invoke("You need a home to marry in. One of you must own a house.");
						break;
					}
					Engine_UiHostBoxes.Ask(
						"Ask your partner to marry you? You will give them your ring if they accept.",
						() => AskPartner?.Invoke(ProposalKind),
						null, "partner:propose");
					break;

				case "business":
					Engine_UiHostBoxes.Ask(
						"Offer your partner a business partnership? You will share every property " +
						"either of you buys from now on, and its rent.",
						() => AskPartner?.Invoke(BusinessKind),
						null, "partner:business");
					break;

				// The same command undoes either: divorce is the marriage ending, end is the
				// business.
				case "divorce":
				case "end":
					bool divorce = verb == "divorce";
					Engine_UiHostBoxes.Ask(
						divorce
							? "Divorce your partner? You will no longer share property."
							: "End your business partnership? You will no longer share property.",
						() =>
						{
							// The notice only appears if the host accepted the change.
							if (Fable2Bridge.SetPartnership(0))
							{
								Told?.Invoke(divorce ? "You are divorced." : "Your business partnership has ended.");
							}
						},
						null, "partner:" + verb);
					break;
			}
		}

		public static ulong UidOf(string rowName)
		{
			// A uid of 0 means no property row: a null name, another prefix, or a suffix that is
			// not hex.
			return rowName != null && rowName.StartsWith(RowPrefix, StringComparison.Ordinal) &&
				ulong.TryParse(rowName.Substring(RowPrefix.Length),
					NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong uid)
				? uid
				: 0;
		}

		public static bool FillPage(Dictionary<string, string> values, string rowName, Engine_BabelDatabase strings)
		{
			// The marriage and the business are explained once, in the words the menu
			// sells them in.
			if (rowName != null && rowName.StartsWith(PartnerAction, StringComparison.Ordinal))
			{
				var (title, body) = rowName.Substring(PartnerAction.Length) switch
				{
					"propose" => ("Marriage",
						"Marry your co-op partner. You need a wedding ring, which you give them " +
						"when they accept, and a home of either of yours to marry in." +
						"<br><br>" +
						"Your marital home becomes yours together, and from then on you share " +
						"every property either of you buys: its rent and its sale are split half " +
						"and half."),
					"business" => ("Business Partnership",
						"Go into business with your co-op partner. It costs nothing." +
						"<br><br>" +
						"From then on you share every property either of you buys: its rent and " +
						"its sale are split half and half. A partner who is away is paid their " +
						"share when they return."),
					"divorce" => ("Divorce",
						"End your marriage to your co-op partner. You keep what you own, but no " +
						"longer share what either of you buys from then on."),
					"end" => ("End Partnership",
						"End your business partnership. You keep what you own, but no longer share " +
						"what either of you buys from then on."),
					_ => (string.Empty, string.Empty)
				};
				values["SalesPage.Contents.PageTitle"] = title;
				values["SalesPage.Contents.Description"] = body;
				// An unknown partner verb fills empty text and reports no page.
				return title.Length > 0;
			}

			// This row name starts with RowPrefix too. UidOf gives 0 for it, since "all" is not a
			// hex number, so it is matched here by its full name.
			if (rowName == RepairAllRow)
			{
				List<string> worn = new List<string>();
				int total = 0;
				foreach (Property p in Worn())
				{
					total += p.RepairCost;
					worn.Add(Name(p) + " <s1>" + Percent(p.Condition) + "</s1> — " + Gold +
						p.RepairCost.ToString(CultureInfo.InvariantCulture));
				}

				values["SalesPage.Contents.PageTitle"] = "Repair All";
				values["SalesPage.Contents.Description"] =
					"Total <s1>" + Gold + total.ToString(CultureInfo.InvariantCulture) +
					"</s1> — press A to repair them all, cheapest first while your gold lasts." +
					"<br><br>" + string.Join("<br>", worn);
				return true;
			}

			ulong uid = UidOf(rowName);
			if (uid == 0 || !_known.TryGetValue(uid, out Property property))
			{
				return false;
			}

			List<string> lines = new List<string>(20);

			// Rents, value and all, shared with the Map's own Real Estate page, so the two
			// show the same house the same way.
			Fable2Bridge.RealEstate estate = Fable2Bridge.GetPropertyEstate(uid);
			// The Map's figures are used when the host knows them. Otherwise value and rent come
			// from the property itself.
			if (estate.Known)
			{
				lines.AddRange(Engine_UiRealEstatePage.Lines(estate, strings));
			}
			else
			{
				string kind = property.IsHome ? Babel(strings, "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_HOME") : string.Empty;
				if (kind.Length > 0)
				{
					lines.Add(kind);
				}
				lines.Add("Value <s1>" + Gold + property.Value.ToString(CultureInfo.InvariantCulture) + "</s1>");
				if (property.IsRented || property.HasTenants)
				{
					lines.Add(Babel(strings, "GUI_RENT") + " <s1>" + Gold +
						property.Income.ToString(CultureInfo.InvariantCulture) + "</s1>");
				}
			}

			if (property.BoughtFor > 0)
			{
				lines.Add("Bought for <s1>" + Gold + property.BoughtFor.ToString(CultureInfo.InvariantCulture) + "</s1>");
			}
			if (property.IsMarital)
			{
				lines.Add("Your marital home");
			}
			else if (property.IsHome)
			{
				lines.Add(property.IsRented ? "Rented out" : "Not rented out");
			}
			if (property.IsShared)
			{
				lines.Add("Shared with your partner: its rent and sale are split half and half.");
			}

			bool worries = property.IsHome && property.IsRented;
			if (worries || property.Condition < 1f)
			{
				lines.Add("Condition <s1>" + Percent(property.Condition) + "</s1>");
				if (property.Condition < 1f && property.RepairCost > 0)
				{
					lines.Add("Full repair <s1>" + Gold + property.RepairCost.ToString(CultureInfo.InvariantCulture) +
						"</s1> — press A to repair.");
				}
				if (worries)
				{
					// At 0% or below the tenants have stopped paying. Above that, the notice warns
					// before it happens.
					lines.Add(property.Condition <= 0f
						? "Your tenants have stopped paying rent until it is repaired."
						: "Each rent collection wears it down; tenants stop paying at 0%.");
				}
			}

			values["SalesPage.Contents.PageTitle"] = Name(property);
			values["SalesPage.Contents.Description"] = string.Join("<br><br>", lines);
			return true;
		}

		private static string Babel(Engine_BabelDatabase strings, string tag)
		{
			return strings != null && strings.TryGetString(tag, out string text) && text.Length > 0 ? text : string.Empty;
		}

		// ---- the host's half ------------------------------------------------

		public static Action<string> Told { get; set; }

		// What the host reports back, put into words for the player.
		public static string Notice(int kind, ulong uid)
		{
			return kind switch
			{
				0 => "Your tenants in " + NameOf(uid) +
					" are refusing to pay rent because the house has fallen into disrepair. " +
					"You can repair houses via the map.",
				1 => NameOf(uid) + " has been fully repaired.",
				2 => "You don't have enough gold to repair this house.",
				// Your share of the rent and sales collected while you were away.
				4 => "While you were away, your share of the rent and sales from your shared properties " +
					"came to " + uid.ToString(CultureInfo.InvariantCulture) + " gold.",
				5 => "Half of the sale, " + uid.ToString(CultureInfo.InvariantCulture) + " gold, goes to your partner.",
				6 => "You and your partner now share " + NameOf(uid) + ".",
				// "Repair all": the uid is reused as the packed outcome.
				7 => RepairAllNotice(uid),
				_ => null
			};
		}

		private static string RepairAllNotice(ulong packed)
		{
			// How many the gold could not reach, how many were repaired, and the gold spent.
			int couldNot = (int)(packed >> 48) & 0xFF;
			int count = (int)((packed >> 32) & 0xFFFF);
			uint gold = (uint)(packed & 0xFFFFFFFF);
			string text = count > 0
				? "Repaired " + count.ToString(CultureInfo.InvariantCulture) + " " +
					(count == 1 ? "property" : "properties") + " for " +
					gold.ToString(CultureInfo.InvariantCulture) + " gold."
				: "You don't have enough gold to repair any of your properties.";
			// The shortfall is only mentioned alongside at least one repair; with none, the plain
			// refusal already covers it.
			return couldNot > 0 && count > 0
				? text + " You didn't have enough gold for the other " + couldNot.ToString(CultureInfo.InvariantCulture) + "."
				: text;
		}

		// The top byte of the packed outcome names the player it was for.
		public static int RepairAllPlayer(ulong packed)
		{
			// Everything above bit 56, so a packed value of 0x02... gives player 2.
			return (int)(packed >> 56);
		}
	}
}
