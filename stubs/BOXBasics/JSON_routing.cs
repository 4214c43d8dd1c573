// Stand-in for the maker's library BOXBasics (not to be had here): one routing of a lab report.
using BOXBasics.JSONDefinition.JSON_enums;

namespace BOXBasics.JSONDefinition.JSON_datadetail;

public class JSON_routing
{
    public Guid route_id { get; set; }

    public routingTypes route_type { get; set; }

    public DateTime? route_executed { get; set; }

    public DateTime? route_validFrom { get; set; }

    public string route_subtype { get; set; }

    public string route_subtypedetail { get; set; }

    public string route_printerDefinition { get; set; }
}
