namespace Elvilia.Domain.Entities;

/// <summary>
/// Named role that users are tied to through AppUserRole rows.
/// </summary>
public class UserRole
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
