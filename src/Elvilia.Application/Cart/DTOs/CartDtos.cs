/*
 * Cart as returned to customers: one ProfessionalId for the whole cart, and a list of service
 * lines with quantities and home or salon flags.
 */
namespace Elvilia.Application.Cart.DTOs;

public class CartDto
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public List<CartItemDto> Items { get; set; } = new List<CartItemDto>();
}

public class CartItemDto
{
    public long Id { get; set; }
    public long ProfessionalServiceId { get; set; }
    public int ServiceId { get; set; }
    public string? ServiceName { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public int Quantity { get; set; }
}
