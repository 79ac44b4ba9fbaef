// Stand-in for the point-of-sale host's Front API V8 (not the vendor's code): the operations that
// the plug-in calls, answered from the in-memory host state below, which the host fills from a
// JSON file (example/) or in code (tests) and which the plug-in's changes update.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api
{
    public sealed class OperationService
    {
        public TerminalsGroup HostTerminalsGroup { get; set; }
        public List<RestaurantSection> RestaurantSections { get; set; } = new List<RestaurantSection>();
        public List<CashRegisterInfo> CashRegisters { get; set; } = new List<CashRegisterInfo>();
        public List<User> Users { get; set; } = new List<User>();
        public List<KitchenOrder> KitchenOrders { get; set; } = new List<KitchenOrder>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<DeliveryOrder> DeliveryOrders { get; set; } = new List<DeliveryOrder>();

        /// <summary>The host's plug-in menu: one entry per registered button.</summary>
        public List<PluginMenuButton> PluginsMenu { get; } = new List<PluginMenuButton>();

        public IReadOnlyList<CashRegisterInfo> GetCashRegisterInfos() => CashRegisters;

        public CafeSession TryGetCafeSessionByCashRegister(CashRegisterInfo cashRegister) => cashRegister.CafeSession;

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(candidate => candidate.Pin == pin);
            return user != null ? new Credentials(user) : throw new UnauthorizedAccessException("Unknown PIN code.");
        }

        public User GetUser(ICredentials credentials) => ((Credentials)credentials).User;

        public TerminalsGroup GetHostTerminalsGroup() => HostTerminalsGroup;

        public IReadOnlyList<RestaurantSection> GetRestaurantSections() => RestaurantSections;

        public IReadOnlyList<KitchenStatusInfo> GetAvailableKitchenStatuses(RestaurantSection section) => section.KitchenStatuses;

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders() => KitchenOrders;

        public IKitchenOrder GetKitchenOrderById(Guid id)
        {
            return KitchenOrders.FirstOrDefault(order => order.Id == id)
                ?? throw new EntityNotFoundException($"Kitchen order {id} not found.");
        }

        public IOrder GetOrderById(Guid id)
        {
            return Orders.Concat(DeliveryOrders).FirstOrDefault(order => order.Id == id)
                ?? throw new EntityNotFoundException($"Order {id} not found.");
        }

        public void ChangeKitchenOrderItemsProcessingStatus(
            IKitchenOrder order,
            IEnumerable<IKitchenOrderCookingItem> items,
            IEnumerable<IKitchenOrderModifierItem> modifiers,
            KitchenOrderItemProcessingStatus status)
        {
            foreach (KitchenOrderModifierItem item in items.Concat(modifiers))
            {
                item.ProcessingStatus = status;
            }
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            if (!(credentials is Credentials))
            {
                throw new UnauthorizedAccessException("Changes need the credentials of a user.");
            }

            ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action callback)
        {
            var button = new PluginMenuButton(caption, callback, PluginsMenu);
            PluginsMenu.Add(button);
            return button;
        }

        private sealed class Credentials : ICredentials
        {
            public Credentials(User user)
            {
                User = user;
            }

            public User User { get; }
        }
    }

    public sealed class PluginMenuButton : IDisposable
    {
        private readonly List<PluginMenuButton> menu;

        internal PluginMenuButton(string caption, Action callback, List<PluginMenuButton> menu)
        {
            Caption = caption;
            Callback = callback;
            this.menu = menu;
        }

        public string Caption { get; }
        public Action Callback { get; }

        public void Dispose() => menu.Remove(this);
    }
}
