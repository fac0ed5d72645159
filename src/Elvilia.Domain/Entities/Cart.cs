/*
 * A user's cart with one professional; Items starts empty rather than null.
 */
namespace Elvilia.Domain.Entities;

public class Cart
{
    public long Id { get; set; }
    public Guid UserId { get; set; }
    public Guid ProfessionalId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public ICollection<CartItem> Items { get; set; } = new List<CartItem>();
}
