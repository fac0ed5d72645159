/*
 * Add-item and change-quantity bodies; the item to change is identified by the route id.
 */
namespace Elvilia.Application.Cart.Requests;

public class AddCartItemRequest
{
    public long ProfessionalServiceId { get; set; }
    public int Quantity { get; set; }
}

public class UpdateCartItemRequest
{
    public int Quantity { get; set; }
}
