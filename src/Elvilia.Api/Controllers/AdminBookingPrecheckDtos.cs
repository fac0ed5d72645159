/*
 * Holds what an admin sends to precheck a booking: customer, professional, service, location
 * choice, start time, timezone and quantity.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Api.Controllers;

public class AdminBookingPrecheckRequest
{
    public Guid CustomerId { get; set; }
    public Guid ProfessionalId { get; set; }
    public long ProfessionalServiceId { get; set; }
    public ServiceLocationType ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    /// <summary>
    /// Fields left out of the request body keep these defaults: timezone UTC and quantity one.
    /// </summary>
    public string Timezone { get; set; } = "UTC";
    public int Quantity { get; set; } = 1;
}
