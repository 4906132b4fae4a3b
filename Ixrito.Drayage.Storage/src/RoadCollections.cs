namespace Ixrito.Drayage.Storage;

/// <summary>
/// The road-network collection names stored in MongoDB.
/// </summary>
public static class RoadCollections
{
    /// <summary>FHWA structure inventory (NBI) bridge clearances.</summary>
    public const string Nbi = "road_fhwa_nbi";

    /// <summary>FMCSA designated hazmat route network.</summary>
    public const string HazmatRoute = "road_fmcsa_hazmat_route";

    /// <summary>FMCSA national truck network (Large Truck / STAA).</summary>
    public const string NationalNetwork = "road_fmcsa_national_network";

    /// <summary>FRA railroad-highway grade crossings.</summary>
    public const string FraCrossing = "road_fra_crossing";

    /// <summary>NTAD truck-parking facilities (ATRI).</summary>
    public const string TruckParking = "road_ntad_truck_parking";

    /// <summary>NTAD state weigh stations.</summary>
    public const string NtadWeighStation = "road_ntad_weigh_station";

    /// <summary>FDOT public weigh stations.</summary>
    public const string FdotWeighStation = "road_fdot_weigh_station";

    /// <summary>Every road-network collection.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Nbi, HazmatRoute, NationalNetwork, FraCrossing,
        TruckParking, NtadWeighStation, FdotWeighStation,
    ];
}
