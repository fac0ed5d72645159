using Elvilia.Domain.Enums;

namespace Elvilia.Tests;

/// <summary>Setup shared by the cart, coupon, referral and offline payment tests.</summary>
public static class CartSetup
{
    /// <summary>A catalog service (admin route) offered by the professional (its route); returns the professional service id.</summary>
    public static async Task<long> Offering(this ApiFactory api, string adminToken, (string Token, Guid Id) pro, string slug)
    {
        // Assumes category 1 exists. The new service is offered at 50 for 60 minutes, in the salon
        // only.
        var service = await api.As(adminToken).Post("/services", new
        {
            categoryId = 1, slug, defaultDurationMin = 60, isActive = true,
            i18n = new[] { new { locale = "es", name = "Servicio " + slug } }
        }).Json(201);
        var created = await api.As(pro.Token).Post($"/professionals/{pro.Id}/services", new
        {
            services = new[] { new { serviceId = service.GetProperty("id").GetInt32(), durationMin = 60, priceAmount = 50m, isInSalon = true } }
        }).Json(201);
        return created[0].GetProperty("professionalServiceId").GetInt64();
    }

    /// <summary>A booking row written straight to the database (the booking routes are another job's).</summary>
    public static Guid Booking(this ApiFactory api, Guid customerId, Guid professionalId, Place place, BookingStatus status, decimal total = 100m)
    {
        // Two days ahead and one hour long.
        var start = DateTime.UtcNow.AddDays(2);
        var booking = AgendaTests.Booking(professionalId, place, status, start, start.AddHours(1));
        booking.CustomerId = customerId;
        // Subtotal, total and base total are all set to the same amount, so there is no discount
        // or fee between them.
        booking.SubtotalAmount = booking.TotalAmount = booking.BaseTotalAmount = total;
        api.Db(db => { db.Bookings.Add(booking); return db.SaveChanges(); });
        return booking.Id;
    }
}
