/*
 * Data shapes for the admin dashboard response. One summary object bundles a block of counters
 * with lists of recent professionals, customers and bookings, top services and per-day booking
 * counts. The types only carry data and hold no logic.
 */
namespace Elvilia.Api.Controllers;

public class AdminDashboardSummaryDto
{
    /// <summary>
    /// Metrics and every list start out initialized. A summary built with nothing else set
    /// therefore serializes with zeroed counters and empty lists rather than nulls.
    /// </summary>
    public AdminDashboardMetrics Metrics { get; set; } = new();
    public List<AdminDashboardProfessionalItem> LatestProfessionals { get; set; } = new();
    public List<AdminDashboardCustomerItem> LatestCustomers { get; set; } = new();
    public List<AdminDashboardBookingItem> LatestBookings { get; set; } = new();
    public List<AdminDashboardTopServiceItem> TopServices { get; set; } = new();
    public List<AdminDashboardDailyBookingsItem> DailyBookings { get; set; } = new();
}

public class AdminDashboardMetrics
{
    public int ProfessionalsTotal { get; set; }
    public int ProfessionalsActive { get; set; }
    public int ProfessionalsInReview { get; set; }
    public int CustomersTotal { get; set; }
    public int BookingsToday { get; set; }
    public int BookingsWeek { get; set; }
    public int BookingsYesterday { get; set; }
    public int BookingsPrevWeek { get; set; }
    public int BookingsCompletedWeek { get; set; }
    public int BookingsCancelledWeek { get; set; }
    public int PendingKycDocuments { get; set; }
    public int PendingCertificates { get; set; }
}

public class AdminDashboardProfessionalItem
{
    public Guid Id { get; set; }
    /// <summary>
    /// The null! initializers only silence nullable warnings. These strings stay null until whoever
    /// builds the item assigns them, so every builder must set them.
    /// </summary>
    public string FullName { get; set; } = null!;
    public string Email { get; set; } = null!;
    public string OnboardingStatus { get; set; } = null!;
    public string KycStatus { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}

public class AdminDashboardCustomerItem
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = null!;
    public string Email { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}

public class AdminDashboardBookingItem
{
    public Guid Id { get; set; }
    public string Status { get; set; } = null!;
    public DateTime ScheduledStartUtc { get; set; }
    public Guid CustomerId { get; set; }
    public Guid ProfessionalId { get; set; }
    /// <summary>
    /// The amount has no currency of its own. It must be read together with TotalCurrencyId, the
    /// integer key beside it.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public int TotalCurrencyId { get; set; }
}

public class AdminDashboardTopServiceItem
{
    public int ServiceId { get; set; }
    public string ServiceName { get; set; } = null!;
    public int TotalQuantity { get; set; }
    public int TotalItems { get; set; }
}

public class AdminDashboardDailyBookingsItem
{
    public DateTime DateUtc { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Completed and Cancelled describe the same day as Total. Nothing in these types checks that
    /// they stay within Total.
    /// </summary>
    public int Completed { get; set; }
    public int Cancelled { get; set; }
}
