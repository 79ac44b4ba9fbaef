/*
 * Wraps the Front API members used for marking codes and nomenclature codes, as targeted by
 * ApiGeneration "V8". The two getters return null for a null argument instead of throwing.
 * ChangeOrderItemMarkingCode checks its arguments, then performs the change as one edit session
 * submitted under the given credentials.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
	internal static class FrontApiCompatibility
	{
		public const string ApiGeneration = "V8";

		public static bool SupportsMarkingCodes => true;

		public static string GetCommodityMark(IOrderProductItem item)
		{
			return item == null ? null : item.CommodityMark;
		}

		/// <summary>
		/// Returns <c>OuterEconomicActivityNomenclatureCode</c> of the product (or <c>null</c> if there is no product).
		/// </summary>
		public static object GetOuterEconomicActivityNomenclatureCode(IProduct product)
		{
			return product == null ? null : product.OuterEconomicActivityNomenclatureCode;
		}

		/// <summary>
		/// Uses IEditSession.ChangeOrderItemMarkingCode(String, IOrderStub, IOrderProductItemStub).
		/// </summary>
		public static void ChangeOrderItemMarkingCode(string markingCode, IOrder order, IOrderProductItem orderItem, ICredentials credentials)
		{
			if(order == null)
			{
				throw new ArgumentNullException("order");
			}

			if(orderItem == null)
			{
				throw new ArgumentNullException("orderItem");
			}

			if(credentials == null)
			{
				throw new ArgumentNullException("credentials");
			}

			IEditSession editSession = PluginContext.Operations.CreateEditSession();
			// The casts throw InvalidCastException if the passed order or item does not also
			// implement the stub interface the session method takes.
			editSession.ChangeOrderItemMarkingCode(markingCode, (IOrderStub)order, (IOrderProductItemStub)orderItem);
			// Nothing is applied until SubmitChanges runs with the credentials.
			PluginContext.Operations.SubmitChanges(editSession, credentials);
		}
	}
}
