/*
 * Flat audit log row; the timestamp is kept as text, not a DateTime.
 */
namespace Models.Dto;

public class AuditLogDto
{
    public int Id { get; set; }
    public string LogDateTime { get; set; }
    public string EventName { get; set; }
    public string Message { get; set; }
    public string User { get; set; }
    public string EventBy { get; set; }
}
