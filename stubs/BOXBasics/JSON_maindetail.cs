// Stand-in for the maker's library BOXBasics (not to be had here): the main data of a lab report.
namespace BOXBasics.JSONDefinition.JSON_datadetail;

public class JSON_maindetail
{
    public string main_uniqueJobID { get; set; }

    public string main_AuftragsID { get; set; }

    public DateTime main_befDate { get; set; }

    public string main_OriginID { get; set; }

    public string main_PatientName { get; set; }

    public DateTime? main_PatientBirthDate { get; set; }
}
