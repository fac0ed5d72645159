/*
 * One map point: a city with its country, an optional coordinate pair and the count measured
 * there.
 */
namespace Elvilia.Application.Common;

public class AdminGeoHeatmapPointDto
{
    public int CityId { get; set; }
    public string CityName { get; set; } = string.Empty;
    public int CountryId { get; set; }
    public string CountryName { get; set; } = string.Empty;
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public int Count { get; set; }
}
