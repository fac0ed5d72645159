/*
 * Audit row for one booking status change; OldStatus is nullable so the first entry can have no
 * prior status.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Domain.Entities;

public class BookingStatusHistory
{
    public long Id { get; set; }
    public Guid BookingId { get; set; }
    public BookingStatus? OldStatus { get; set; }
    public BookingStatus NewStatus { get; set; }
    public Guid ChangedBy { get; set; }
    public string? Reason { get; set; }
    public DateTime CreatedAt { get; set; }
}
