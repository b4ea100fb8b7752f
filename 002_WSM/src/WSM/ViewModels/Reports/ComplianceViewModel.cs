
/*
 * Holds the WSUS computer list alongside separately set in- and out-of-compliance counts.
 */
namespace WSM.ViewModels.Reports;

public class ComplianceViewModel
{
    public List<WsusComputer> Computers { get; set; }

    public int OutOfComplianceCount { get; set; }

    public int InComplianceCount { get; set; }
}
