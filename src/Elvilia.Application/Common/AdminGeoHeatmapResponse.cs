/*
 * Heatmap reply that echoes the metric, date range and optional country and city filters. It also
 * holds Total, MaxCount, city points and top zones, and both lists start empty.
 */
namespace Elvilia.Application.Common;

public class AdminGeoHeatmapResponse
{
    public string Metric { get; set; } = string.Empty;
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int? CountryId { get; set; }
    public int? CityId { get; set; }
    public int Total { get; set; }
    public int MaxCount { get; set; }
    public List<AdminGeoHeatmapPointDto> Points { get; set; } = new List<AdminGeoHeatmapPointDto>();
    public List<AdminGeoTopZoneDto> TopZones { get; set; } = new List<AdminGeoTopZoneDto>();
}
