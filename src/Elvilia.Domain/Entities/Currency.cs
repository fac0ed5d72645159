namespace Elvilia.Domain.Entities;

/// <summary>
/// Currency reference row; DecimalDigits gives how many fraction digits its amounts use.
/// </summary>
public class Currency
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Symbol { get; set; }
    public int DecimalDigits { get; set; }
}
