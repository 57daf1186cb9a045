/*
 * Maps entity names to stock model names, each paired with an integer score, as one fixed public
 * table of Alias records. Several entities share a model: lightsceiling and lightfixingceiling
 * both resolve to bslightceiling, and smallwallcurved and smallwallcorner both resolve to
 * stonewallmediumcurvedspiked. Some entities resolve to a model of the same name. All Entity and
 * Model strings are lower case with no separators, and no Entity appears twice in the table.
 */
namespace Peldelix.Titles.Fable2
{
	/// <summary>
	/// Scores in the table run from 12000 up to 16000, and rows are not ordered by score. A longer,
	/// more specific name usually carries more than its shorter form pointing at the same model:
	/// bsmarketbridge has 16000, marketbridge 15800 and bridge 12000, all resolving to
	/// bsmarketbridge. In the same way, marketclocktower at 15800 outranks clocktower at 14500.
	/// Equal scores also occur, as dockswall, dockwall and bsdockwall all carry 14500 for
	/// bsmarketdockswall.
	/// </summary>
	public static class Engine_ModelAliases
	{
		/// <summary>
		/// The stock model each Entity resolves to in this set, with the score
		/// that match carries.
		/// </summary>
		public static readonly Alias[] Table =
		{
			new Alias("smallwallpost", "stonewallmediumpostspiked", 15000),
			new Alias("wallpost", "stonewallmediumpostspiked", 14500),
			new Alias("smallwallstraight", "stonewallmediumstraightspiked", 15000),
			new Alias("smallwallcurved", "stonewallmediumcurvedspiked", 15000),
			new Alias("smallwallcorner", "stonewallmediumcurvedspiked", 14500),
			new Alias("smallwallbroken", "stonewallmediumbrokenspiked", 15000),
			new Alias("shelflong", "esashelflong", 15000),
			new Alias("woodenbucket", "esabucketwooden", 15000),
			new Alias("lightsceiling", "bslightceiling", 15000),
			new Alias("lightfixingceiling", "bslightceiling", 15000),
			new Alias("candleholder", "bscandleholder", 14000),
			new Alias("grainsack", "esasackgrain", 14500),
			new Alias("shippingcrate", "esashippingcrate", 14500),
			new Alias("weaponrackwallmulti", "esashopweaponswallrackmulti", 15000),
			new Alias("weaponrackwallsingle", "esashopweaponswallracksingle", 15000),
			new Alias("weaponrack", "esashopweaponrack", 13500),
			new Alias("booksgroup", "esabooksblock", 13000),
			new Alias("pubtable", "esatabletavern", 14500),
			new Alias("largesquareultradecorative", "esaftableultradecorative", 13800),
			new Alias("largesquareupgradeable", "esaftabledecorative", 12500),
			new Alias("standardultradecorative", "esaftableultradecorative", 13600),
			new Alias("standardupgradeable", "esaftabledecorative", 12300),
			new Alias("bookcaseultradecorative", "esafbookcaseultradecorative", 15000),
			new Alias("bookcaseworn", "esafbookcaseworn", 14500),
			new Alias("dresserupgradeable", "esafdresserultradecorative", 13000),
			new Alias("kitchensinkupgradeable", "esakitchensink", 12000),
			new Alias("buildingsalesign", "buildingsalesign", 14000),
			new Alias("bsmarketbridge", "bsmarketbridge", 16000),
			new Alias("marketbridge", "bsmarketbridge", 15800),
			new Alias("bridge", "bsmarketbridge", 12000),
			new Alias("bsmarketclocktower", "bsmarketclocktower", 16000),
			new Alias("marketclocktower", "bsmarketclocktower", 15800),
			new Alias("clocktower", "bsmarketclocktower", 14500),
			new Alias("grandfatherclock", "bsgrandfatherclock", 15500),
			new Alias("wallclock", "bswallclock", 15500),
			new Alias("bsmarketdockarch", "bsmarketdocksarch", 15000),
			new Alias("dockarch", "bsmarketdocksarch", 14500),
			new Alias("bsmarketarchway", "bsmarketarchway", 15000),
			new Alias("archway", "bsmarketarchway", 13000),
			new Alias("bsmarketgatehouse", "bsmarketgatehouse", 15000),
			new Alias("bsgatehouse", "bsmarketgatehouse", 14500),
			new Alias("bsmarketlockgate", "bsmarketlockgates", 15000),
			new Alias("lockgate", "bsmarketlockgates", 14000),
			new Alias("bsmarketwalltower", "bsmarketwalltower", 15000),
			new Alias("walltower", "bsmarketwalltower", 13500),
			new Alias("bsmarketwallgate", "bsmarketwallgate", 15000),
			new Alias("closedgate", "bsmarketwallgate", 13000),
			new Alias("guardpost", "bsmarketguardpost", 14500),
			new Alias("marketstairs", "bsmarketstairs", 14500),
			new Alias("generalstorestairsfloor", "bsmarketgeneralshopstairsfloor", 14500),
			new Alias("generalshopstairsfloor", "bsmarketgeneralshopstairsfloor", 14500),
			new Alias("bsopenstall", "openstall", 14500),
			new Alias("openstall", "openstall", 14000),
			new Alias("bsmarketstall", "bsmarketstall", 14500),
			new Alias("marketstall", "marketstall", 14000),
			new Alias("tarotstall", "tarotstall", 15000),
			new Alias("scaffoldingstairs", "bsmarketscaffoldingstairs", 14500),
			new Alias("scaffoldstairs", "bsmarketscaffoldingstairs", 14500),
			new Alias("scaffoldstraight", "bsmarketscaffoldingstraight", 14000),
			new Alias("marketwalljoiner", "bsmarketwallbuffer", 13500),
			new Alias("walljoiner", "bsmarketwallbuffer", 13000),
			new Alias("castlearch", "bsmarketcastlearch", 14500),
			new Alias("dockswall", "bsmarketdockswall", 14500),
			new Alias("dockwall", "bsmarketdockswall", 14500),
			new Alias("bsdockwall", "bsmarketdockswall", 14500),
			new Alias("slumswall", "bsslumsthinwallv1", 14000),
			new Alias("slumsthinwall", "bsslumsthinwallv1", 14500),
			new Alias("windowsmallarched", "esasmarchedwin", 14000),
			new Alias("smallarchedwin", "esasmarchedwin", 14000),
			new Alias("smarchedwin", "esasmarchedwin", 14000),
			new Alias("marketdocksjetty", "bsmarketdocksjetty", 14000),
			new Alias("docksjetty", "bsmarketdocksjetty", 13500),
			new Alias("docksplatform", "bsmarketdocksplatform", 13500),
			new Alias("dockscrane", "bsmarketdockscrane", 13500),
			new Alias("oillanternsingle", "bscemetaryoillampsingle", 13000),
			new Alias("oillampsingle", "bscemetaryoillampsingle", 13000),
			new Alias("statue", "okstatuedolphinv1", 12000),
			new Alias("cellarlargeroom", "cellarlargeroom", 15000),
			new Alias("cellarsmallroom", "cellarsmallroom", 15000),
			new Alias("bsmarkettownhousesmall", "bstownhousebasicfacademid", 13500),
			new Alias("bwsmarkettownhousesmall", "bstownhousebasicfacademid", 13500),
			new Alias("townhousev1", "bstownhousev1facademid", 14000),
			new Alias("townhousev2", "bstownhousev2facademid", 14000),
			new Alias("townhousev3", "bstownhousev3exterior", 14500),
		};

		/// <summary>
		/// Because Alias is a readonly record struct, two entries compare equal when Entity, Model
		/// and Score all match. The positional syntax fixes all three values at construction. Since
		/// it is nested, outside code names it Engine_ModelAliases.Alias. Some rows map an entity
		/// to itself, such as tarotstall and cellarlargeroom, both at 15000. In a few rows the
		/// entity keeps a prefix that its model lacks, as bsopenstall resolves to openstall at
		/// 14500.
		/// </summary>
		public readonly record struct Alias(string Entity, string Model, int Score);
	}

}
