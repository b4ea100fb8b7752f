/*
 * Exception holding Title and ErrorMessage; neither is passed to the base Exception.Message.
 */
namespace Models.Exceptions;

public class CustomException : Exception
{
    public CustomException(string title, string message)
    {
        Title = title;
        ErrorMessage = message;
    }

    public string Title { get; set; }
    public string ErrorMessage { get; set; }
}
