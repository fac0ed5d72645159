namespace Elvilia.Domain.Entities;

// Composite key (UserId, RoleId): configured in AppDbContext.
public class AppUserRole
{
    public Guid UserId { get; set; }
    public int RoleId { get; set; }
    /// <summary>
    /// null! only quiets nullable warnings; Role stays null unless the navigation is loaded.
    /// </summary>
    public UserRole Role { get; set; } = null!;
}
