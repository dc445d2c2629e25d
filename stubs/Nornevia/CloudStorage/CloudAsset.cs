// Stand-in for an uploaded file on the maker's cloud server (Nornevia.CloudStorage).
namespace Nornevia.CloudStorage;

public class CloudAsset
{
    public string Id { get; init; } = "";

    public string ShareUrl { get; init; } = "";
}
