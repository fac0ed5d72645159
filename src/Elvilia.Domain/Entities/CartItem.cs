namespace Elvilia.Domain.Entities;

/// <summary>
/// One cart line: a professional service offer and its quantity.
/// </summary>
public class CartItem
{
    public long Id { get; set; }
    public long ProfessionalServiceId { get; set; }
    public int Quantity { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
