/*
 * Model types shared by the tests. Types marked with Resource get JSON:API type names; Product has
 * none, which DocumentTests uses to provoke UnknownResourceTypeException. Customer and Order refer
 * to each other, so graphs built from them are cyclic. Widget pairs a JsonIgnore property with a
 * computed one to contrast the basic and resource subset strategies.
 */
using System.Runtime.Serialization;
using Renrenex.inFlow.Sdk;
using Renrenex.Json;

namespace Renrenex.Json.Tests;

[Resource(ResourceType = "customers")]
public class Customer
{
    public Guid CustomerId { get; set; }
    public string Name { get; set; }
    public byte[] Stamp { get; set; }
    public List<Order> Orders { get; set; }
}

[Resource(ResourceType = "orders")]
public class Order
{
    public int OrderId { get; set; }
    public decimal Total { get; set; }
    public OrderStatus Status { get; set; }
    public RowVersion Version { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer Customer { get; set; }
    public List<OrderLine> Lines { get; set; }
}

[Resource(ResourceType = "orderLines")]
public class OrderLine
{
    public int Id { get; set; }
    public string Description { get; set; }
    public int Quantity { get; set; }
}

public enum OrderStatus
{
    Open,
    /// <summary>
    /// JSON:API documents carry this member as "in-progress", as OrderDocument shows.
    /// </summary>
    [EnumMember(Value = "in-progress")]
    InProgress,
    Closed
}

[Resource(ResourceType = "widgets")]
public class Widget
{
    public int WidgetId { get; set; }
    public string Name { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public string Secret { get; set; }
    public string Label => "widget " + Name;
}

public class ProductDto
{
    public int ProductId { get; set; }
    public string Title { get; set; }
    public long Stock { get; set; }
    public string Note { get; set; }
    public ulong Version { get; set; }
}

public class Product
{
    public int ProductId { get; set; }
    public string Name { get; set; }
    public int? Stock { get; set; }
    public string Note { get; set; }
    public RowVersion Version { get; set; }
    public string Code { get; set; }
}
