namespace Models.Dto;

public class UrlVisitCount
{
}
