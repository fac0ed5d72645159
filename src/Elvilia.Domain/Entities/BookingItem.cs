namespace Elvilia.Domain.Entities;

public class BookingItem
{
    public long Id { get; set; }
    public Guid BookingId { get; set; }
    /// <summary>
    /// Not nullable here, unlike Booking.ProfessionalServiceId.
    /// </summary>
    public long ProfessionalServiceId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceAmount { get; set; }
    public int UnitPriceCurrencyId { get; set; }
    /// <summary>
    /// Has no currency id of its own; only UnitPriceCurrencyId is stored.
    /// </summary>
    public decimal TotalAmount { get; set; }
}
