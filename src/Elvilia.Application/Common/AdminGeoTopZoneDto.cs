/*
 * A zone in the top list, named along with its city and country, and its count.
 */
namespace Elvilia.Application.Common;

public class AdminGeoTopZoneDto
{
    public int ZoneId { get; set; }
    public string ZoneName { get; set; } = string.Empty;
    public int CityId { get; set; }
    public string CityName { get; set; } = string.Empty;
    public int CountryId { get; set; }
    public string CountryName { get; set; } = string.Empty;
    public int Count { get; set; }
}
