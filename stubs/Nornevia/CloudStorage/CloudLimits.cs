// Stand-in for the account limits the maker's cloud server reports (Nornevia.CloudStorage).
namespace Nornevia.CloudStorage;

public class CloudLimits
{
    public long MaxFileBytes { get; init; }
    public long UsedBytes { get; init; }
    public long MonthlyUploadBytes { get; init; }
    public int AssetsToday { get; init; }
    public int AssetsPerDay { get; init; }
    public int RetentionDays { get; init; }
}
