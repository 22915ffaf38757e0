/*
 * Keeps an observable list of orders and the currently selected one, raising change notification
 * when the selection changes. SetData, which AddData_FromDB forwards to, replaces the whole list,
 * while AddData appends one entry. SelectNextOrder and SelectPreviousOrder step through the list
 * with wrap-around, and both do nothing until a selection exists.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using DynamicData;
using static wline.ViewModels.F_ProductionSelectModel;

namespace wline.ViewModels;

public class F_ProductionSelectModel : ReactiveObject
{
    /// <summary>
    /// This backing field is public, so writing it directly bypasses the change notification raised
    /// by SelectedOrder.
    /// </summary>
    public F_ProductionSelectModel.OrderData? _selectedOrder = null;
    public ObservableCollection<OrderData> Orders { get; }
    public OrderData? SelectedOrder
    {
        get => _selectedOrder;
        set => this.RaiseAndSetIfChanged(ref _selectedOrder, value);
    }

    
    public F_ProductionSelectModel()
    {
        Orders = new ObservableCollection<OrderData>();
    }

    public void AddData(OrderData _data)
    {
        Orders.Add(_data);
    }
    public void SetData(List<OrderData> _data)
    {
        // Clearing first replaces the list instead of merging into it. The current selection is
        // left untouched even if the new list lacks it.
        Orders.Clear();
        Orders.AddRange(_data);
    }
    public void AddData_FromDB(List<OrderData> _data)
    {
        SetData(_data);
    }
    public void SelectNextOrder()
    {
        if (SelectedOrder == null || Orders.Count == 0) return;
        // A selection missing from the list yields -1, so the step below lands on the first item.
        var index = Orders.IndexOf(SelectedOrder);

        if (index < Orders.Count - 1)
        {
            SelectedOrder = Orders[index + 1];
        }
        else
        {
           // Past the last item the selection wraps back to the first.
           SelectedOrder = Orders[0];
        }

    }
    public void SelectPreviousOrder()
    {
        if (SelectedOrder == null || Orders.Count == 0) return;
        var index = Orders.IndexOf(SelectedOrder);
        // Index 0, or -1 for a selection missing from the list, wraps to the last item.
        if (index > 0)
        {
            SelectedOrder = Orders[index - 1];
        }
        else
        {
            SelectedOrder = Orders[Orders.Count - 1];
        }
    }
    
    public OrderData? GetSelectedOrder()
    {
        if (SelectedOrder != null)
        {
            // Logs the zero-based position of the selection.
            Console.WriteLine($"Номер заказа: {Orders.IndexOf(SelectedOrder)}");
        }

        return SelectedOrder;
    }

    public class OrderData : ICloneable
    {
        public int OrderID { get; set; }
        public string? OrderProductName { get; set; }
        public string? OrderName { get; set; }
        public string? OrderNumber { get; set; }
        public string? OrderAgent { get; set; }

        public OrderData(int _id, string? _orderProductName, string? _orderName, string? _orderNumber, string? _orderAgent)
        {
            OrderID = _id;
            OrderProductName = _orderProductName;
            OrderName = _orderName;
            OrderNumber = _orderNumber;
            OrderAgent = _orderAgent;
        }

        public object Clone()
        {
          // Makes a shallow copy of the five properties into a new object.
          return this.MemberwiseClone();
        }

        public OrderData Copy()
        {
            return (OrderData)this.Clone();
        }

    }
}
