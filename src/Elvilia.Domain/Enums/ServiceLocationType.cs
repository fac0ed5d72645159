namespace Elvilia.Domain.Enums;

/// <summary>
/// Whether a booking takes place at the customer's address or at a professional location.
/// </summary>
public enum ServiceLocationType
{
    customer_address,
    professional_location
}
