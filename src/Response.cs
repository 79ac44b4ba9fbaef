/*
 * Holds message shapes built for the kitchen screen. Each top-level message carries result and a
 * fixed resultType string that tells its kind: "license-error", "pin-error", "pin-request",
 * "initial" or "update". Both error types default result to false, and the others to true.
 * ResponseInitial carries lists of orders and sections, while ResponseUpdate carries a single
 * order. Orders nest item lists, and items nest additive lists. These lists start empty rather
 * than null.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Kitchen;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
	internal sealed class ResponseLicenseError
	{
		public bool result { get; set; }
		public string resultType { get; set; } = "license-error";
		public string message { get; set; }
	}

	internal sealed class ResponsePinError
	{
		public bool result { get; set; }
		public string resultType { get; set; } = "pin-error";
		public string message { get; set; }
	}

	internal sealed class ResponsePinRequest
	{
		public bool result { get; set; } = true;
		public string resultType { get; set; } = "pin-request";
	}

	internal sealed class ResponseInitial
	{
		public bool result { get; set; } = true;
		public string resultType { get; set; } = "initial";
		/// <summary>
		/// A public field, not a property like its neighbours.
		/// </summary>
		public string RestoApiVersion;
		public string nomenclature { get; set; }
		public List<ResponseOrder> orders { get; set; } = new List<ResponseOrder>();
		public List<ResponseRestaurantSection> sections { get; set; } = new List<ResponseRestaurantSection>();
	}

	internal sealed class ResponseUpdate
	{
		public bool result { get; set; } = true;
		public string resultType { get; set; } = "update";
		public ResponseOrder order { get; set; }
	}

	internal sealed class ResponseRestaurantSection
	{
		public string id { get; set; }
		public string name { get; set; }
		public bool coursesEnabled { get; set; } = false;
		/// <summary>
		/// Passed through as the API's kitchen status objects rather than copied into own types.
		/// </summary>
		public IReadOnlyList<KitchenStatusInfo> statuses { get; set; }
	}

	internal sealed class ResponseOrder
	{
		public int cookingTime { get; set; } = 0;
		public string orderTime { get; set; }
		public string expectedDeliveryTime { get; set; }
		public string color { get; set; }
		public string login { get; set; }
		public int persons { get; set; }
		public int check { get; set; }
		public int table { get; set; }
		public string delivery { get; set; }
		public string id { get; set; }
		public bool show { get; set; } = true;
		public bool isDelivery { get; set; }
		/// <summary>
		/// Named order although it holds the order's item lines.
		/// </summary>
		public List<ResponseOrderItem> order { get; set; } = new List<ResponseOrderItem>();
	}

	internal sealed class ResponseOrderItem
	{
		public decimal count { get; set; }
		public string name { get; set; }
		public string kitchenName { get; set; }
		public string comment { get; set; }
		public string status { get; set; }
		/// <summary>
		/// Six-digit hex color string, black unless set.
		/// </summary>
		public string ceh { get; set; } = "#000000";
		public string cehName { get; set; }
		public string cehId { get; set; }
		public string commodityMark { get; set; }
		/// <summary>
		/// Typed object to match FrontApiCompatibility.GetOuterEconomicActivityNomenclatureCode,
		/// which returns object.
		/// </summary>
		public object OEANC { get; set; }
		public int priority { get; set; } = 0;
		public string priorityName { get; set; }
		public List<Additive> additives { get; set; } = new List<Additive>();
		public string id { get; set; }
		public string productId { get; set; }
		public bool show { get; set; } = true;
		public int cookingTime { get; set; } = 0;
		public string printDateTime { get; set; }
		public string deadlineDateTime { get; set; }
		public bool deleted { get; set; } = false;
	}

	internal sealed class Additive
	{
		public string id { get; set; }
		public string name { get; set; }
		public decimal count { get; set; }
	}
}
