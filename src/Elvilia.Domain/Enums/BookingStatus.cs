namespace Elvilia.Domain.Enums;

/// <summary>
/// Booking states; the names are lower snake case, so ToString returns these exact spellings.
/// </summary>
public enum BookingStatus
{
    pending,
    awaiting_confirmation,
    confirmed,
    in_progress,
    completed,
    cancelled,
    cancelled_customer,
    cancelled_professional,
    cancelled_admin,
    cancelled_other,
    refund_requested,
    refunded,
    refund_rejected,
    no_show,
    reassigned,
    accepted,
    expired,
    failed,
    rejected
}
