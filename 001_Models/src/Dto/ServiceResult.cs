/*
 * A success flag plus an error message; Ok leaves Error null and Fail sets it.
 */
namespace Models.Dto
{
    public class ServiceResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }

        public static ServiceResult Ok() => new() { Success = true };
        public static ServiceResult Fail(string error) => new() { Success = false, Error = error };
    }
}
