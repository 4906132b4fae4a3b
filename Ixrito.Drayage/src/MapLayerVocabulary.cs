/*
 * Holds fixed display wording for map overlays: each record pairs a layer's id and kind with its
 * checkbox label, source agency, singular and plural nouns, and legend rows. RoadLayers defines
 * six such layers, and Sections groups them into three ordered sections by referring to their Id
 * strings, so the two lists must be changed together.
 */
namespace Ixrito.Drayage {

    /// Human words and legend for one overlay.
    public sealed record MapLayerVocabulary(
        string Id, string Kind, string Label,   // Label = checkbox/section wording
        string SourceName,                       // agency, as the product names it
        string One, string Many,               // singular / plural noun in prose
        System.Collections.Generic.IReadOnlyList<MapLegendRow> Legend) {

        /// <summary>
        /// Id and Kind are separate strings and match only for hazmat, so code keyed by one will
        /// not find entries by the other. Every Id listed here appears exactly once in Sections; a
        /// layer added here without a Sections entry belongs to no section, and a Sections id with
        /// no matching layer here points at nothing.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<MapLayerVocabulary> RoadLayers { get; } = [
            new("bridges", "bridge", "Low bridges", "FHWA NBI", "low bridge", "low bridges", [
                new(MapLegendGlyph.Pin, MapTone.Critical, "Under 13′6″"),
                new(MapLegendGlyph.Pin, MapTone.Caution, "Under 14′0″"),
                new(MapLegendGlyph.Ring, MapTone.None, "Clearance shown in the pin from zoom 11"),
            ]),
            new("hazmat", "hazmat", "Hazmat routes", "FMCSA",
                "hazmat segment", "hazmat segments", [
                new(MapLegendGlyph.Line, MapTone.Info, "Designated"),
                new(MapLegendGlyph.Line, MapTone.Critical, "Restricted"),
            ]),
            new("truck", "truck_network", "Truck routes", "FHWA National Network",
                "truck route", "truck routes", [
                new(MapLegendGlyph.Band, MapTone.FunctionalLocalOrRural, "STAA national network"),
            ]),
            new("rail", "rail_crossing", "Rail crossings", "FRA",
                "rail crossing", "rail crossings", [
                new(MapLegendGlyph.Ring, MapTone.None, "At-grade crossing"),
            ]),
            new("parking", "truck_parking", "Truck parking", "NTAD",
                "truck parking site", "truck parking sites", [
                new(MapLegendGlyph.Ring, MapTone.None, "Truck parking"),
            ]),
            new("weigh", "weigh_station", "Weigh stations", "NTAD · FDOT",
                "weigh station", "weigh stations", [
                new(MapLegendGlyph.Ring, MapTone.None, "Weigh station"),
            ]),
        ];

        /// Section order and the layer ids in each section.
        public static System.Collections.Generic.IReadOnlyList<(string Section, System.Collections.Generic.IReadOnlyList<string> Ids)> Sections { get; } = [
            ("Road restrictions", ["bridges", "hazmat", "truck"]),
            ("Rail", ["rail"]),
            ("Truck services", ["parking", "weigh"]),
        ];
    }

}
