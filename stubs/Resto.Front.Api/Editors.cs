// Stand-in for the point-of-sale host's Front API V8 (not the vendor's code): edit sessions, whose
// changes reach the host state only through OperationService.SubmitChanges, and the API's errors.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
    }

    public interface IOrderProductItemStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void ChangeOrderItemMarkingCode(string markingCode, IOrderStub order, IOrderProductItemStub orderItem);
    }

    internal sealed class EditSession : IEditSession
    {
        internal readonly List<Action> Changes = new List<Action>();

        public void ChangeOrderItemMarkingCode(string markingCode, IOrderStub order, IOrderProductItemStub orderItem)
        {
            var item = (Data.Orders.OrderProductItem)orderItem;
            Changes.Add(() => item.CommodityMark = markingCode);
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public sealed class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message)
            : base(message)
        {
        }
    }
}
